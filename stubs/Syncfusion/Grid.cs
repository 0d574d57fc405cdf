// Replacement for Syncfusion.Pdf drawing with PdfSharpCore: grids with columns, rows, cells, styles, borders and page breaks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Tables;

namespace Syncfusion.Pdf.Grid
{
    public class PdfGrid
    {
        public PdfGrid()
        {
            Rows = new PdfGridRowCollection(this);
        }

        public PdfGridStyle Style { get; } = new PdfGridStyle();
        public PdfGridColumnCollection Columns { get; } = new PdfGridColumnCollection();
        public PdfGridRowCollection Rows { get; }

        // Columns without a width share what is left of the page; a row that does not fit goes on the next page.
        public PdfLayoutResult Draw(PdfPage page, PointF location)
        {
            float setWidth = Columns.Where(c => c.IsSet).Sum(c => c.Width);
            int unset = Columns.Count(c => !c.IsSet);
            foreach (var column in Columns.Where(c => !c.IsSet))
            {
                column.Actual = Math.Max(0, (page.GetClientSize().Width - location.X - setWidth) / unset);
            }
            float y = location.Y, top = y;
            foreach (var row in Rows)
            {
                var cells = row.Cells.Select((cell, c) =>
                {
                    var font = cell.Style.Font ?? row.Style.Font ?? Style.Font;
                    var format = cell.Format ?? Columns[c].Format;
                    var padding = cell.Style.CellPadding ?? Style.CellPadding;
                    float wrap = format.WordWrap == PdfWordWrapType.Word ? Columns[c].Width - padding.Left - padding.Right : 0;
                    return (cell, font, format, padding, lines: TextLayout.Lines(cell.Value?.ToString(), font, wrap));
                }).ToList();
                float height = cells.Max(x => x.lines.Count * x.font.Height + x.padding.Top + x.padding.Bottom);
                if (y > 0 && y + height > page.GetClientSize().Height)
                {
                    (page, y, top) = (page.NextPage(), 0, 0);
                }
                float left = location.X;
                for (int c = 0; c < cells.Count; c++)
                {
                    var (cell, font, format, padding, lines) = cells[c];
                    float width = Columns[c].Width;
                    var bounds = new RectangleF(left, y, width, height);
                    var box = new RectangleF(left + padding.Left, y + padding.Top, width - padding.Left - padding.Right, 0);
                    page.Graphics.DrawLines(lines, font, cell.Style.TextBrush ?? row.Style.TextBrush ?? PdfBrushes.Black, box, format.Alignment, format.NoClip ? null : bounds);
                    var b = cell.Style.Borders;
                    page.Graphics.DrawLine(b.Left, new PointF(left, y), new PointF(left, y + height));
                    page.Graphics.DrawLine(b.Top, new PointF(left, y), new PointF(left + width, y));
                    page.Graphics.DrawLine(b.Right, new PointF(left + width, y), new PointF(left + width, y + height));
                    page.Graphics.DrawLine(b.Bottom, new PointF(left, y + height), new PointF(left + width, y + height));
                    left += width;
                }
                y += height;
            }
            return new PdfLayoutResult(page, new RectangleF(location.X, top, Columns.Sum(c => c.Width), y - top));
        }
    }

    public class PdfPaddings
    {
        public float Left { get; set; } = 0.5f;
        public float Right { get; set; } = 0.5f;
        public float Top { get; set; } = 0.5f;
        public float Bottom { get; set; } = 0.5f;
        public float All { set => Left = Right = Top = Bottom = value; }
    }

    public class PdfBorders
    {
        public PdfPen Left { get; set; } = new PdfPen(new PdfColor(0, 0, 0), 1);
        public PdfPen Top { get; set; } = new PdfPen(new PdfColor(0, 0, 0), 1);
        public PdfPen Right { get; set; } = new PdfPen(new PdfColor(0, 0, 0), 1);
        public PdfPen Bottom { get; set; } = new PdfPen(new PdfColor(0, 0, 0), 1);
        public PdfPen All { set => Left = Top = Right = Bottom = value; }
    }

    public class PdfGridStyle
    {
        public PdfFont Font { get; set; }
        public PdfPaddings CellPadding { get; set; } = new PdfPaddings();
    }

    public class PdfGridRowStyle
    {
        public PdfFont Font { get; set; }
        public PdfBrush TextBrush { get; set; }
    }

    public class PdfGridCellStyle : PdfGridRowStyle
    {
        public PdfBorders Borders { get; } = new PdfBorders();
        public PdfPaddings CellPadding { get; } // the grid's padding applies
    }

    public class PdfGridColumn
    {
        private float width;
        internal bool IsSet;

        internal float Actual { set => width = value; }
        public float Width { get => width; set => (width, IsSet) = (value, true); }
        public PdfStringFormat Format { get; } = new PdfStringFormat();
    }

    public class PdfGridColumnCollection : IEnumerable<PdfGridColumn>
    {
        private readonly List<PdfGridColumn> columns = new List<PdfGridColumn>();

        public int Count => columns.Count;
        public PdfGridColumn this[int index] => columns[index];

        public void Add(int count)
        {
            for (int i = 0; i < count; i++) columns.Add(new PdfGridColumn());
        }

        public IEnumerator<PdfGridColumn> GetEnumerator() => columns.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfGridRowCollection : IEnumerable<PdfGridRow>
    {
        private readonly PdfGrid grid;
        private readonly List<PdfGridRow> rows = new List<PdfGridRow>();

        internal PdfGridRowCollection(PdfGrid grid)
        {
            this.grid = grid;
        }

        public int Count => rows.Count;
        public PdfGridRow this[int index] => rows[index];

        public PdfGridRow Add()
        {
            var row = new PdfGridRow(grid);
            rows.Add(row);
            return row;
        }

        public IEnumerator<PdfGridRow> GetEnumerator() => rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfGridRow
    {
        internal PdfGridRow(PdfGrid grid)
        {
            Cells = new PdfGridCellCollection(grid);
        }

        public PdfGridCellCollection Cells { get; }
        public PdfGridRowStyle Style { get; } = new PdfGridRowStyle();
    }

    // A row has one cell per column, also for columns added after the row.
    public class PdfGridCellCollection : IEnumerable<PdfGridCell>
    {
        private readonly PdfGrid grid;
        private readonly List<PdfGridCell> cells = new List<PdfGridCell>();

        internal PdfGridCellCollection(PdfGrid grid)
        {
            this.grid = grid;
        }

        private List<PdfGridCell> All
        {
            get
            {
                while (cells.Count < grid.Columns.Count) cells.Add(new PdfGridCell());
                return cells;
            }
        }

        public int Count => All.Count;
        public PdfGridCell this[int index] => All[index];

        public IEnumerator<PdfGridCell> GetEnumerator() => All.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PdfGridCell
    {
        internal PdfStringFormat Format;

        public object Value { get; set; }
        public PdfGridCellStyle Style { get; } = new PdfGridCellStyle();
        public PdfStringFormat StringFormat => Format ??= new PdfStringFormat();
    }
}
