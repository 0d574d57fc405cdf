// Replacement for Syncfusion.Pdf drawing with PdfSharpCore: colours, brushes, pens, fonts, images, graphics and text elements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Tables;

namespace Syncfusion.Pdf.Graphics
{
    public readonly struct PdfColor
    {
        private readonly bool set;
        private readonly byte r, g, b;

        public PdfColor(byte r, byte g, byte b)
        {
            (this.r, this.g, this.b, set) = (r, g, b, true);
        }

        public static PdfColor Empty => default;
        internal bool IsEmpty => !set;
        internal XColor XColor => XColor.FromArgb(r, g, b);
    }

    public abstract class PdfBrush
    {
        internal abstract XBrush XBrush { get; }
    }

    public class PdfSolidBrush : PdfBrush
    {
        internal readonly PdfColor Color;

        public PdfSolidBrush(PdfColor color)
        {
            Color = color;
        }

        internal override XBrush XBrush => new XSolidBrush(Color.XColor);
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black { get; } = new PdfSolidBrush(new PdfColor(0, 0, 0));
    }

    public class PdfPen
    {
        internal PdfColor Color;

        public PdfPen(PdfColor color, float width)
        {
            (Color, Width) = (color, width);
        }

        public PdfPen(PdfBrush brush, float width) : this(((PdfSolidBrush)brush).Color, width)
        {
        }

        public float Width { get; set; }
        public PdfBrush Brush { set => Color = ((PdfSolidBrush)value).Color; }
    }

    public enum PdfFontStyle
    {
        Regular = 0,
        Bold = 1,
        Underline = 4
    }

    public abstract class PdfFont
    {
        internal XFont XFont;
        internal float Height => (float)XFont.GetHeight();
        internal float Width(string text) => TextLayout.Width(text, XFont);

        public SizeF MeasureString(string text) => MeasureString(text, 0);

        public SizeF MeasureString(string text, float width)
        {
            var lines = TextLayout.Lines(text, this, width);
            return new SizeF(lines.Max(Width), lines.Count * Height);
        }
    }

    public class PdfTrueTypeFont : PdfFont
    {
        // The font file is served to PdfSharpCore under a family name made from its bytes; bold is simulated.
        public PdfTrueTypeFont(Stream fontStream, float size, PdfFontStyle style)
        {
            var bytes = new MemoryStream();
            fontStream.Position = 0;
            fontStream.CopyTo(bytes);
            XFont = new XFont(StreamFontResolver.Register(bytes.ToArray()), size, (XFontStyle)style, new XPdfFontOptions(PdfSharpCore.Pdf.PdfFontEncoding.Unicode));
            if (style == PdfFontStyle.Bold)
            {
                // PdfSharpCore 1.3.67 drops the resolver's bold simulation; its renderer reads it from the glyph typeface.
                const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
                var typeface = typeof(XFont).GetProperty("GlyphTypeface", flags).GetValue(XFont);
                typeface.GetType().GetField("_styleSimulations", flags).SetValue(typeface, XStyleSimulations.BoldSimulation);
            }
        }
    }

    internal sealed class StreamFontResolver : IFontResolver
    {
        private static readonly Dictionary<string, byte[]> fonts = new Dictionary<string, byte[]>();

        internal static string Register(byte[] bytes)
        {
            var family = "PdfFont" + Convert.ToHexString(SHA1.HashData(bytes));
            lock (fonts)
            {
                fonts.TryAdd(family, bytes);
                if (GlobalFontSettings.FontResolver is not StreamFontResolver) GlobalFontSettings.FontResolver = new StreamFontResolver();
            }
            return family;
        }

        public string DefaultFontName => null;

        public byte[] GetFont(string faceName)
        {
            lock (fonts) return fonts[faceName];
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            lock (fonts) return fonts.ContainsKey(familyName) ? new FontResolverInfo(familyName) : null;
        }
    }

    public enum PdfTextAlignment
    {
        Left,
        Center,
        Right
    }

    public enum PdfVerticalAlignment
    {
        Top
    }

    public enum PdfWordWrapType
    {
        None,
        Word
    }

    public class PdfStringFormat
    {
        public PdfStringFormat()
        {
        }

        public PdfStringFormat(PdfTextAlignment alignment)
        {
            Alignment = alignment;
        }

        public PdfTextAlignment Alignment { get; set; }
        public PdfVerticalAlignment LineAlignment { get; set; }
        public bool NoClip { get; set; }
        public PdfWordWrapType WordWrap { get; set; } = PdfWordWrapType.Word;
    }

    public abstract class PdfImage
    {
        internal XImage XImage;
        public int Width => XImage.PixelWidth;
        public int Height => XImage.PixelHeight;
    }

    public class PdfBitmap : PdfImage
    {
        public PdfBitmap(Stream stream)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            XImage = XImage.FromStream(() => new MemoryStream(bytes.ToArray()));
        }
    }

    public class PdfTemplate
    {
        internal readonly Action<XGraphics> Draw;

        internal PdfTemplate(Action<XGraphics> draw)
        {
            Draw = draw;
        }
    }

    public class PdfMargins
    {
        public float Left { get; set; } = 40;
        public float Top { get; set; } = 40;
        public float Right { get; set; } = 40;
        public float Bottom { get; set; } = 40;
        public float All { set => Left = Top = Right = Bottom = value; }
    }

    // Records what is drawn (in client coordinates) and replays it onto the PdfSharpCore page when the document is saved.
    public class PdfGraphics
    {
        private readonly List<Action<XGraphics>> operations = new List<Action<XGraphics>>();

        internal void Render(XGraphics g, double x, double y)
        {
            var state = g.Save();
            g.TranslateTransform(x, y);
            operations.ForEach(o => o(g));
            g.Restore(state);
        }

        public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point)
        {
            DrawLines(TextLayout.Lines(s, font, 0), font, brush, new RectangleF(point.X, point.Y, 0, 0), PdfTextAlignment.Left, null);
        }

        public void DrawLine(PdfPen pen, PointF point1, PointF point2)
        {
            if (pen.Color.IsEmpty || pen.Width <= 0) return;
            var xpen = new XPen(pen.Color.XColor, pen.Width);
            operations.Add(g => g.DrawLine(xpen, point1.X, point1.Y, point2.X, point2.Y));
        }

        public void DrawRectangle(PdfBrush brush, float x, float y, float width, float height)
        {
            operations.Add(g => g.DrawRectangle(brush.XBrush, x, y, width, height));
        }

        public void DrawImage(PdfImage image, RectangleF rectangle)
        {
            operations.Add(g => g.DrawImage(image.XImage, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height));
        }

        public void DrawPdfTemplate(PdfTemplate template, PointF location)
        {
            operations.Add(g =>
            {
                var state = g.Save();
                g.TranslateTransform(location.X, location.Y);
                template.Draw(g);
                g.Restore(state);
            });
        }

        internal void DrawLines(List<string> lines, PdfFont font, PdfBrush brush, RectangleF box, PdfTextAlignment alignment, RectangleF? clip)
        {
            var xbrush = brush.XBrush;
            operations.Add(g =>
            {
                var state = g.Save();
                if (clip is RectangleF c) g.IntersectClip(new XRect(c.X, c.Y, c.Width, c.Height));
                for (int i = 0; i < lines.Count; i++)
                {
                    float free = box.Width - font.Width(lines[i]);
                    float x = box.X + (alignment == PdfTextAlignment.Right ? free : alignment == PdfTextAlignment.Center ? free / 2 : 0);
                    g.DrawString(lines[i], font.XFont, xbrush, x, box.Y + i * font.Height, XStringFormats.TopLeft);
                }
                g.Restore(state);
            });
        }
    }

    public class PdfLayoutResult
    {
        public PdfLayoutResult(PdfPage page, RectangleF bounds)
        {
            (Page, Bounds) = (page, bounds);
        }

        public PdfPage Page { get; }
        public RectangleF Bounds { get; }
    }

    public class PdfTextElement
    {
        private readonly string text;
        private readonly PdfFont font;
        private readonly PdfBrush brush;
        private readonly PdfStringFormat format;

        public PdfTextElement(string text, PdfFont font) : this(text, font, null, null, null)
        {
        }

        public PdfTextElement(string text, PdfFont font, PdfBrush brush) : this(text, font, null, brush, null)
        {
        }

        public PdfTextElement(string text, PdfFont font, PdfPen pen, PdfBrush brush, PdfStringFormat format)
        {
            (this.text, this.font, this.brush, this.format) = (text ?? throw new ArgumentNullException(nameof(text)), font, brush ?? PdfBrushes.Black, format ?? new PdfStringFormat());
        }

        // At a point the text wraps at the page's right edge; right-aligned text ends at the point.
        public PdfLayoutResult Draw(PdfPage page, PointF location) => Draw(page, new RectangleF(location.X, location.Y, 0, 0));

        // Lines that do not fit below the page's client area go on the next page (added if there is none).
        public PdfLayoutResult Draw(PdfPage page, RectangleF layoutRectangle)
        {
            var r = layoutRectangle;
            var box = r.Width > 0 ? r : format.Alignment == PdfTextAlignment.Right ? new RectangleF(0, r.Y, r.X, 0) : new RectangleF(r.X, r.Y, page.GetClientSize().Width - r.X, 0);
            var lines = TextLayout.Lines(text, font, box.Width);
            int first = 0;
            float y = box.Y, top = y;
            for (int i = 0; i <= lines.Count; i++)
            {
                bool last = i == lines.Count;
                if (last || y > 0 && y + font.Height > page.GetClientSize().Height)
                {
                    page.Graphics.DrawLines(lines.GetRange(first, i - first), font, brush, new RectangleF(box.X, top, box.Width, 0), format.Alignment, null);
                    if (last) break;
                    (page, first, y, top) = (page.NextPage(), i, 0, 0);
                }
                y += font.Height;
            }
            float width = lines.Skip(first).Max(font.Width);
            float x = box.X + (format.Alignment == PdfTextAlignment.Right ? box.Width - width : format.Alignment == PdfTextAlignment.Center ? (box.Width - width) / 2 : 0);
            return new PdfLayoutResult(page, new RectangleF(x, top, width, y - top));
        }
    }
}

namespace Syncfusion.Pdf.Tables
{
    // Line breaking and measuring shared by text elements and grids.
    internal static class TextLayout
    {
        private static readonly XGraphics measure = XGraphics.CreateMeasureContext(new XSize(595, 842), XGraphicsUnit.Point, XPageDirection.Downwards);

        internal static float Width(string text, XFont font)
        {
            lock (measure) return (float)measure.MeasureString(text, font).Width;
        }

        // Splits at line feeds and, when width > 0, between words (inside a word too long for a line).
        internal static List<string> Lines(string text, Graphics.PdfFont font, float width)
        {
            const float slack = 0.01f;
            var lines = new List<string>();
            foreach (var paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (width <= 0 || font.Width(paragraph) <= width + slack)
                {
                    lines.Add(paragraph);
                    continue;
                }
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var next = line.Length == 0 ? word : line + " " + word;
                    if (font.Width(next) <= width + slack)
                    {
                        line = next;
                        continue;
                    }
                    if (line.Length > 0) lines.Add(line);
                    line = word;
                    while (line.Length > 1 && font.Width(line) > width + slack)
                    {
                        int n = line.Length - 1;
                        while (n > 1 && font.Width(line[..n]) > width + slack) n--;
                        lines.Add(line[..n]);
                        line = line[n..];
                    }
                }
                lines.Add(line);
            }
            return lines;
        }
    }
}
