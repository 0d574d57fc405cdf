/*
 * Builds an invoice PDF in one of three layouts with Syncfusion and hands it to Android to share,
 * save or open. The three public entry points each render the invoice through
 * SaveInvoiceToStreamAsync, write the bytes into the app cache directory, start an intent or
 * viewer on that file, and log an analytics event. Each CreateTemplate method loads the chosen
 * TrueType font from the app assets and installs its footer as the document's bottom page template
 * before adding the first page. It then draws the header, the item grid, the totals grid and the
 * payment terms, each placed from the layout bounds of the element before it. The static
 * watermarkSize field is written by AddFooter1 and read later by CreateTemplate1, so the footer
 * must be built first.
 */
using System;
using Android.App;
using Android.OS;
using Android.Net;
using Android.Widget;
using Android.Content;
using AndroidX.Core.Content;
using AndroidX.Activity.Result;
using Android.Provider;
using Android;
using Android.Content.PM;
using Android.Media;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Grid;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Tables;
using Syncfusion.Drawing;
using Android.Database;
using MeltaRo;
using Xamarin.Essentials;
using AndroidX.Core.View;
using Google.Android.Material.Snackbar;
using Android.Print;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using Android.Icu.Util;
using System.Linq;
using Microsoft.Identity.Client;
using static Android.OS.Environment;
using Environment = Android.OS.Environment;
using System.Collections.Generic;

namespace SubTotal
{
    public static class PdfGenerator
    {
        /// <summary>
        /// Any failure, including an unknown layout or a font that cannot be loaded, is logged and
        /// shown to the user as a short toast; nothing is rethrown to the caller.
        /// </summary>
        public static async Task ShareAsync(Invoice invoice)
        {
            try
            {
                using var stream = await SaveInvoiceToStreamAsync(invoice);
                // '#' is stripped from the cached file name before the path is turned into a
                // content URI, so the shared name can differ from invoice.FileName.
                var path = Application.Context.CacheDir.Path + "/" + invoice.FileName.Replace("#", "");
                await File.WriteAllBytesAsync(path, stream.ToArray());

                var context = Application.Context;
                // The authority is the package name plus ".fileProvider"; it has to match a
                // FileProvider declared for the app, or GetUriForFile throws and the catch below
                // shows the error.
                var uri = FileProvider.GetUriForFile(context, context.PackageName + ".fileProvider", new Java.IO.File(path));

                // The chooser wraps an ACTION_SEND intent; GrantReadUriPermission lets the
                // receiving app read the cached file through the content URI without any storage
                // permission.
                Platform.CurrentActivity.StartActivity(Intent.CreateChooser(new Intent(Intent.ActionSend)
                        .PutExtra(Intent.ExtraSubject, invoice.InvoiceNoString)
                        .PutExtra(Intent.ExtraTitle, invoice.InvoiceNoString)
                        .PutExtra(Intent.ExtraStream, uri)
                        .SetType(Tools.GetMimeType(path))
                        .AddFlags(ActivityFlags.GrantReadUriPermission),
                    App.GetString(Resource.String.activity__calculation_share)));

                LogExport("share");
            }
            catch (System.Exception ex)
            {
                Tools.LogException(ex);
                Tools.ShowToast(ex.Message, ToastLength.Short);
            }
        }

        public static async Task ExportPdfAsync(Invoice invoice, ActivityResultLauncher launcher)
        {
            try
            {
                using var stream = await SaveInvoiceToStreamAsync(invoice);
                // The cached path is kept in the shared App.ExportPath rather than a local, so it
                // outlives this method; the launcher only asks the user to pick a target document
                // with the invoice number as the suggested title.
                App.ExportPath = Application.Context.CacheDir.Path + "/" + invoice.FileName;
                await File.WriteAllBytesAsync(App.ExportPath, stream.ToArray());

                launcher.Launch(new Intent(Intent.ActionCreateDocument)
                        .SetType(Tools.GetMimeType(invoice.FileName))
                        .AddCategory(Intent.CategoryOpenable)
                        .PutExtra(Intent.ExtraTitle, invoice.InvoiceNoString));

                LogExport("save");
            }
            catch (System.Exception ex)
            {
                Tools.LogException(ex);
                Tools.ShowToast(ex.Message, ToastLength.Short);
            }
        }

        public static async Task ViewPdfAsync(Invoice invoice)
        {
            try
            {
                using var stream = await SaveInvoiceToStreamAsync(invoice);
                var path = Application.Context.CacheDir.Path + "/" + invoice.FileName;
                await File.WriteAllBytesAsync(path, stream.ToArray());

                // The file stays in the cache directory after being opened; a later render of an
                // invoice with the same FileName overwrites it.
                Tools.OpenFile(new Java.IO.File(path));

                LogExport("view");
            }
            catch (System.Exception ex)
            {
                Tools.LogException(ex);
                Tools.ShowToast(ex.Message, ToastLength.Short);
            }
        }

        /// <summary>
        /// Settings.PdfLayout selects the layout: 0, 1 and 2 map to the three templates, matching
        /// AMOUNT_LAYOUTS; any other value throws at once, which surfaces through the callers'
        /// catch blocks as a toast.
        /// </summary>
        public static Task<MemoryStream> SaveInvoiceToStreamAsync(Invoice invoice) => Settings.PdfLayout switch
        {
            0 => CreateTemplate1(invoice),
            1 => CreateTemplate2(invoice),
            2 => CreateTemplate3(invoice),
            _ => throw new NotImplementedException()
        };

        private static void LogExport(string action)
        {
            // The event name becomes "PDF (pro)" when the pro flag is set or the trial end date is
            // still in the future, and plain "PDF" otherwise; the action, font and layout go along
            // as properties.
            Tools.LogEvent("PDF" + (Settings.IsProVersion || Settings.TrialEndDate > DateTimeOffset.Now ? " (pro)" : ""), new Dictionary<string, string>
            {
                { "action", action },
                { "font", Settings.PdfFont },
                { "layout", Settings.PdfLayout.ToString() }
            });
        }

        /// <summary>
        /// Visits every cell in row-major order; r counts from 0, so the header row of the item
        /// grids is r == 0 and the callbacks use that to style it apart.
        /// </summary>
        private static void IterateGrid(PdfGrid pdfGrid, Action<int, int, PdfGridCell> callback)
        {
            for (int r = 0; r < pdfGrid.Rows.Count; r++)
            {
                var row = pdfGrid.Rows[r];
                for (int c = 0; c < row.Cells.Count; c++)
                {
                    callback.Invoke(r, c, row.Cells[c]);
                }
            }
        }

        // source: https://help.syncfusion.com/cr/xamarin/Syncfusion.Pdf.Grid.PdfGrid.html
        private static float MeasureWidth(PdfGrid pdfGrid, bool setSize = true)
        {
            float ret = 0;
            float leftPadding = pdfGrid.Style.CellPadding.Left;
            float rightPadding = pdfGrid.Style.CellPadding.Right;

            for (int i = 0; i < pdfGrid.Columns.Count; i++)
            {
                float cwidth = MeasureWidth(pdfGrid, i) + leftPadding + rightPadding;

                if (setSize)
                {
                    pdfGrid.Columns[i].Width = cwidth;
                }

                ret += cwidth;
            }

            return ret;
        }

        private static float MeasureWidth(PdfGrid pdfGrid, int column)
        {
            float width = 0;
            float padding;

            for (int i = 0; i < pdfGrid.Rows.Count; i++)
            {
                var row = pdfGrid.Rows[i];
                var cell = row.Cells[column];
                // Font falls back from cell to row to grid style, so a bold header row set through
                // row.Style.Font is measured with the bold font.
                var font = cell.Style.Font ?? row.Style.Font ?? pdfGrid.Style.Font;
                var p = cell.Style?.CellPadding ?? pdfGrid.Style.CellPadding;
                padding = p.Left + p.Right;
                // Only string values are measured; any other value counts as an empty string,
                // leaving just the padding as that cell's width.
                var size = font.MeasureString(cell.Value as string ?? "").Width + padding;

                if (width < size)
                {
                    width = size;
                }
            }

            return width;
        }

        /// <summary>
        /// Draws the company logo right-aligned at the top of the given bounds and returns the logo
        /// rectangle as the new layout result, so later elements can position themselves below it;
        /// without a logo the input result comes back unchanged.
        /// </summary>
        private static PdfLayoutResult InsertLogo(PdfPage page, PdfLayoutResult layoutResult)
        {
            // logo
            var logo = App.MyCompany.Logo;
            if (logo != null)
            {
                var image = new PdfBitmap(new MemoryStream(logo));

                // The scale factor caps height at LOGO_SIZE and width at 2.5 times that. For a
                // 200×100 image: 100/64 = 1.5625 and 200/2.5/64 = 1.25, the larger wins, giving
                // 128×64. Smaller images get a ratio below 1 and are scaled up.
                var ratio = Math.Max(image.Height / LOGO_SIZE, image.Width / 2.5 / LOGO_SIZE);
                var height = (uint)(image.Height / ratio);
                var width = (uint)(image.Width / ratio);

                // The logo's right edge sits as far from the client area's right side as the
                // incoming bounds' left edge is from its left side.
                var rectangle = new RectangleF(page.GetClientSize().Width - width - layoutResult.Bounds.Left, layoutResult.Bounds.Top, width, height);
                page.Graphics.DrawImage(image, rectangle);

                layoutResult = new PdfLayoutResult(page, rectangle);
            }

            return layoutResult;
        }

        private static MemoryStream SaveToMemoryStream(PdfDocument document)
        {
            // We use a MemoryStream here instead of simply using document.Save(FileName) because we have to move the generated file into scoped storage
            var memoryStream = new MemoryStream();
            document.Save(memoryStream);
            // Rewound so callers read the PDF from the start; the document is closed after saving
            // and cannot be drawn on afterwards. The caller owns and disposes the stream.
            memoryStream.Position = 0;
            document.Close();
            return memoryStream;
        }

        /// <summary>
        /// A null index means no description column, and nothing is fitted. Any other value fits
        /// every column to its widest cell except that index; passing -1, as the totals grid does,
        /// matches no column, so all are fitted. The description column keeps no explicit width.
        /// </summary>
        private static void AutoFitColumns(PdfGrid pdfGrid, int? descriptionColumnIndex)
        {
            if (descriptionColumnIndex == null) return;

            // auto fit all columns but the description column
            //source: https://help.syncfusion.com/cr/xamarin/Syncfusion.Pdf.Grid.PdfGrid.html
            for (int c = 0; c < pdfGrid.Columns.Count; c++)
            {
                if (descriptionColumnIndex == c) continue;
                pdfGrid.Columns[c].Width = MeasureWidth(pdfGrid, c);
            }
        }

        /// <summary>
        /// The font is read from the app assets as the name plus ".ttf", for example "Roboto"
        /// becomes "Roboto.ttf"; a missing asset throws, and the public callers turn that into a
        /// toast.
        /// </summary>
        private static async Task<byte[]> GetFontAsync(string fontName)
        {
            using var sr = new StreamReader(Application.Context.Assets.Open(fontName + ".ttf"));
            using var memstream = new MemoryStream();
            await sr.BaseStream.CopyToAsync(memstream);
            return memstream.ToArray();
        }

        /// <summary>
        /// Font names offered for the PDF; each is used as an asset file name by GetFontAsync when
        /// chosen as Settings.PdfFont.
        /// </summary>
        public static string[] Fonts = {
            "Merriweather",
            "Roboto Slab",
            "Open Sans",
            "Roboto",
            "Roboto Mono",
            "Cutive Mono",
            "Courier Prime",
            "Comfortaa",
            "Indie Flower",
        };

        /// <summary>
        /// Logo bounding heights in points: LOGO_SIZE for the header logo placed by InsertLogo,
        /// LOGO_SIZE_SMALL for the footer logo in AddFooter2. Width is capped at 2.5 times each.
        /// </summary>
        public const double
            LOGO_SIZE = 64,
            LOGO_SIZE_SMALL = 40;

        /// <summary>
        /// Layout with a large accent-colored title and logo at the top, an invoice-number and date
        /// grid on the right facing the buyer address on the left, the item grid, right-aligned
        /// totals, payment terms, and a footer of company details with a linked watermark when the
        /// pro flag is off.
        /// </summary>
        public static async Task<MemoryStream> CreateTemplate1(Invoice invoice)
        {
            var accentColor = Xamarin.Essentials.ColorConverters.FromHex(App.MyCompany.Color);
            var accentColorBrush = new PdfSolidBrush(new PdfColor(accentColor.R, accentColor.G, accentColor.B));
            var zeroWidthPen = new PdfPen(PdfColor.Empty, 0.1f);
            var fontBytes = await GetFontAsync(Settings.PdfFont);

            // All five fonts are built from one stream, which stays open until the method returns,
            // after SaveToMemoryStream has already written the document.
            using var fontStream = new MemoryStream(fontBytes);
            var smallFont = new PdfTrueTypeFont(fontStream, 8, PdfFontStyle.Regular);
            var underlinedSmallFont = new PdfTrueTypeFont(fontStream, 8, PdfFontStyle.Underline);
            var regularFont = new PdfTrueTypeFont(fontStream, 10, PdfFontStyle.Regular);
            var regularBoldFont = new PdfTrueTypeFont(fontStream, 10, PdfFontStyle.Bold);
            var headingFont = new PdfTrueTypeFont(fontStream, 26, PdfFontStyle.Bold);

            var document = new PdfDocument();
            // The footer must be installed before the first page is added so the bottom template
            // and the reduced bottom margin apply to every page, and because it sets the
            // watermarkSize used for the link below.
            AddFooter1(document, smallFont, underlinedSmallFont, accentColorBrush);

            var page = document.Pages.Add();
            var pageSize = page.GetClientSize();
            float width = pageSize.Width;



            // Header
            var layoutResultInvoice = new PdfTextElement(App.GetLocalizedString("Invoice").ToUpper(), headingFont, accentColorBrush).Draw(page, new PointF(0, 20));
            layoutResultInvoice = InsertLogo(page, layoutResultInvoice);

            // buyer and invoice information
            var pdfGrid = new PdfGrid();
            pdfGrid.Style.CellPadding.Left = 8;
            pdfGrid.Style.Font = regularFont;
            pdfGrid.Columns.Add(2);
            pdfGrid.Columns[1].Format.Alignment = PdfTextAlignment.Right;

            // invoice information
            var row1 = pdfGrid.Rows.Add();
            row1.Cells[0].Value = App.GetLocalizedString("InvoiceNo") + ":";
            row1.Cells[1].Value = invoice.InvoiceNo;
            var row2 = pdfGrid.Rows.Add();
            row2.Cells[0].Value = App.GetLocalizedString("InvoiceDate") + ":";
            row2.Cells[1].Value = invoice.InvoiceDateString;
            if (invoice.DueDate != null)
            {
                var row3 = pdfGrid.Rows.Add();
                row3.Cells[0].Value = App.GetLocalizedString("DueDate") + ":";
                row3.Cells[1].Value = invoice.DueDate.Value.ToShortDateStringFixed();
            }
            IterateGrid(pdfGrid, (r, c, cell) =>
            {
                if (c == 0)
                {
                    cell.Style.Font = regularBoldFont;
                    cell.Style.TextBrush = accentColorBrush;
                }
                cell.Style.Borders.All = zeroWidthPen;
            });
            // MeasureWidth also writes the column widths, so the grid is drawn exactly that wide
            // and its right edge meets the client width. Its top is at least 100 points down, or
            // below a taller heading or logo, plus 20.
            layoutResultInvoice = pdfGrid.Draw(layoutResultInvoice.Page, new PointF(width - MeasureWidth(pdfGrid), Math.Max(100, layoutResultInvoice.Bounds.Bottom) + 20));

            // buyer info
            layoutResultInvoice = new PdfTextElement(invoice.BuyerName + "\n" + invoice.BuyerAddress, regularFont).Draw(layoutResultInvoice.Page, new PointF(0, layoutResultInvoice.Bounds.Top));



            // Items
            pdfGrid = new PdfGrid();
            pdfGrid.Style.Font = regularFont;
            pdfGrid.Style.CellPadding.All = 4;

            // Columns are added only for the flags that are on, always in the same order; the
            // header row exists before any column, and its cells follow the column count, so the
            // last cell is the one just created.
            int? descriptionColumnIndex = null;
            var headerRow = pdfGrid.Rows.Add();
            if (invoice.ShowLineNo)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_LineItemNo.ToUpper();
            }
            if (invoice.ShowDescription)
            {
                // Read before the column is added, so it is the new column's index; for example
                // with line numbers shown the description lands at index 1, otherwise 0.
                descriptionColumnIndex = pdfGrid.Columns.Count;
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_Description.ToUpper();
            }
            if (invoice.ShowQuantity)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_Quantity.ToUpper();
            }
            if (invoice.ShowUnitPrice)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_UnitPrice.ToUpper();
            }
            if (invoice.ShowTax)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_Tax.ToUpper();
            }
            if (invoice.ShowLineTotal)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_LineTotal.ToUpper();
            }

            foreach (var item in invoice.Items)
            {
                // The running index fills cells in the same flag order as the header, which keeps
                // every value under its heading whichever columns are hidden.
                int i = 0;
                var row = pdfGrid.Rows.Add();
                if (invoice.ShowLineNo)
                {
                    row.Cells[i++].Value = (item.OrderIndex + 1).ToString();
                }
                if (invoice.ShowDescription)
                {
                    row.Cells[i++].Value = item.Name;
                }
                if (invoice.ShowQuantity)
                {
                    row.Cells[i++].Value = item.Quantity.ToString(Tools.CurrentCulture);
                }
                if (invoice.ShowUnitPrice)
                {
                    row.Cells[i++].Value = Helper.FormatPrice(item.UnitPrice, invoice.Currency);
                }
                if (invoice.ShowTax)
                {
                    row.Cells[i++].Value = item.TaxPercent.ToString(Tools.CurrentCulture) + "%";
                }
                if (invoice.ShowLineTotal)
                {
                    row.Cells[i++].Value = item.TotalString;
                }
            }

            // styling cells
            IterateGrid(pdfGrid, (r, c, cell) =>
            {
                cell.StringFormat.LineAlignment = PdfVerticalAlignment.Top;
                cell.StringFormat.NoClip = true;
                // Only the description column wraps by word; every other column stays on one line
                // and, with NoClip, may draw past its cell rather than be cut.
                cell.StringFormat.WordWrap = c == descriptionColumnIndex ? PdfWordWrapType.Word : PdfWordWrapType.None;
                if (c == pdfGrid.Columns.Count - 1) cell.StringFormat.Alignment = PdfTextAlignment.Right;

                // Body rows get hairline borders on all sides; the header row keeps hairlines on
                // three sides and a 1-point accent line underneath.
                if (r > 0)
                {
                    cell.Style.Borders.All = zeroWidthPen;
                    return;
                }

                cell.Style.Borders.Left = cell.Style.Borders.Top = cell.Style.Borders.Right = zeroWidthPen;
                cell.Style.Borders.Bottom.Width = 1;
                cell.Style.Borders.Bottom.Brush = accentColorBrush;
            });

            AutoFitColumns(pdfGrid, descriptionColumnIndex);

            layoutResultInvoice = pdfGrid.Draw(layoutResultInvoice.Page, new PointF(0, layoutResultInvoice.Bounds.Bottom + 40));



            // Totals
            var totalsGrid = new PdfGrid();
            totalsGrid.Style.CellPadding.Left = 8;
            // The totals grid copies the items grid's right padding so its values share a right
            // text edge with the last item column.
            totalsGrid.Style.CellPadding.Right = pdfGrid.Style.CellPadding.Right;
            totalsGrid.Style.Font = regularFont;
            totalsGrid.Columns.Add(2);
            totalsGrid.Columns[1].Format.Alignment = PdfTextAlignment.Right;

            foreach (var line in invoice.GetTotalLines(true))
            {
                var row = totalsGrid.Rows.Add();
                row.Cells[0].Value = line.Title.ToUpper();
                row.Cells[1].Value = line.Value;

                if (line.IsBold) row.Style.Font = regularBoldFont;
                foreach (PdfGridCell cell in row.Cells)
                {
                    cell.Style.Borders.All = zeroWidthPen;
                }
            }

            // Placed so its right edge is half a point left of the items grid's right edge, 20
            // points below it; MeasureWidth also fixes its column widths.
            layoutResultInvoice = totalsGrid.Draw(layoutResultInvoice.Page, new PointF(layoutResultInvoice.Bounds.Right - MeasureWidth(totalsGrid) - 0.5f, layoutResultInvoice.Bounds.Bottom + 20));



            // payment terms
            layoutResultInvoice = new PdfTextElement(invoice.PaymentTermsFinal, regularFont).Draw(layoutResultInvoice.Page, new RectangleF(0, layoutResultInvoice.Bounds.Bottom + 20, width, 0));


            // link the watermark
            if (!App.IsProVersion)
            {
                var pageHeight = page.GetClientSize().Height;

                // The client height plus the footer height puts the link at the very bottom of the
                // footer, then it is raised by the measured watermark text height to cover the
                // text, which AddFooter1 draws at the same bottom-aligned spot.
                float template_height = pageHeight + document.Template.Bottom.Height - watermarkSize.Height;
                foreach (PdfPage p in document.Pages)
                {
                    var client_size = p.GetClientSize();
                    RectangleF bounds = new RectangleF((client_size.Width - watermarkSize.Width) / 2, template_height, watermarkSize.Width, watermarkSize.Height);

                    p.Annotations.Add(new PdfUriAnnotation(bounds, "https://invoice-app.example/subtotal"));
                }
            }

            return SaveToMemoryStream(document);
        }

        /// <summary>
        /// Builds the footer for layout one: up to three non-blank blocks (name and address,
        /// contact info, payment info) spread over equal-width slots under a 1-point accent rule,
        /// plus a centered watermark line below them when the pro flag is off.
        /// </summary>
        private static void AddFooter1(PdfDocument document, PdfFont font, PdfFont watermarkFont, PdfSolidBrush watermarkBrush)
        {
            float width = document.PageSettings.Width - document.PageSettings.Margins.Left - document.PageSettings.Margins.Right;

            var company = App.MyCompany;
            var segments = new[]
            {
                company.Name + "\n" + company.Address,
                company.ContactInfo,
                company.PaymentInfo
            }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

            // With three blocks on a 515-point-wide area each slot is about 171.7 points. With no
            // blocks this divides by zero, but the height below and the drawing loop both skip the
            // empty case.
            float segmentWidth = width / segments.Length;
            // The height is the tallest block wrapped to the slot width, 4 points for the rule
            // gap, and the watermark strip (15 points, or 0 with the pro flag).
            float height = (segments.Length == 0 ? 0 : segments.Max(x => font.MeasureString(x, segmentWidth).Height)) + 4 + watermarkHeight;

            var bottom = document.Template.Bottom = new PdfPageTemplateElement(0, 0, width, height);
            if (segments.Length != 0)
            {
                bottom.Graphics.DrawLine(new PdfPen(watermarkBrush, 1), new PointF(0, 1), new PointF(width, 1));
            }
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                var size = font.MeasureString(segment, segmentWidth);
                // Each block is centered in its own slot: the slot's left edge plus half the
                // unused slot width.
                float segmentX = width / segments.Length * i + (segmentWidth - size.Width) / 2;
                bottom.Graphics.DrawString(segment, font, PdfBrushes.Black, new PointF(segmentX, 4));
            }

            // show watermark
            if (!App.IsProVersion)
            {
                // Stored in the static field so CreateTemplate1 can later size and place the
                // watermark link to match.
                watermarkSize = watermarkFont.MeasureString(watermarkText);
                // Shrinks the bottom margin by the watermark strip height.
                document.PageSettings.Margins.Bottom -= watermarkHeight;

                var watermarkLocation = new PointF((width - watermarkSize.Width) / 2, bottom.Height - watermarkSize.Height);
                bottom.Graphics.DrawString(watermarkText, watermarkFont, watermarkBrush, watermarkLocation);
            }
        }

        /// <summary>
        /// Extra footer height reserved for the watermark line; zero when the pro flag is set.
        /// </summary>
        private static float watermarkHeight => App.IsProVersion ? 0 : 15;

        private static string watermarkText = "Created by SubTotal";

        private static SizeF watermarkSize;

        /// <summary>
        /// Number of layouts SaveInvoiceToStreamAsync accepts, indices 0 to 2.
        /// </summary>
        public const int AMOUNT_LAYOUTS = 3;

        /// <summary>
        /// Layout with sender and client blocks on a light accent bar, a large title beside stacked
        /// date and number fields, an items grid with centered cells, a 250-point totals block and
        /// a footer with logo and titled contact and payment info. The finished document is redrawn
        /// onto zero-margin pages so the bar can reach the page edges.
        /// </summary>
        public static async Task<MemoryStream> CreateTemplate2(Invoice invoice)
        {
            var accentColor = Xamarin.Essentials.ColorConverters.FromHex(App.MyCompany.Color);
            var accentColorBrush = new PdfSolidBrush(new PdfColor(accentColor.R, accentColor.G, accentColor.B));
            // A lighter tint of the accent color, used only for the top bar on the first page.
            var accentLightColor = Helper.ManipulateColor(accentColor, 0.8f);
            var accentLightColorBrush = new PdfSolidBrush(new PdfColor(accentLightColor.R, accentLightColor.G, accentLightColor.B));
            var zeroWidthPen = new PdfPen(PdfColor.Empty, 0.1f);
            var fontBytes = await GetFontAsync(Settings.PdfFont);

            using var fontStream = new MemoryStream(fontBytes);
            var smallFont = new PdfTrueTypeFont(fontStream, 8, PdfFontStyle.Regular);
            var smallBoldFont = new PdfTrueTypeFont(fontStream, 8, PdfFontStyle.Bold);
            var regularFont = new PdfTrueTypeFont(fontStream, 10, PdfFontStyle.Regular);
            var regularBoldFont = new PdfTrueTypeFont(fontStream, 10, PdfFontStyle.Bold);
            var headingFont = new PdfTrueTypeFont(fontStream, 26, PdfFontStyle.Bold);

            var document = new PdfDocument();
            AddFooter2(document, smallFont, smallBoldFont, accentColorBrush);
            var page = document.Pages.Add();
            float width = page.GetClientSize().Width;


            var layoutResultInvoice = new PdfTextElement(App.GetLocalizedString("From").ToUpper(), regularBoldFont, accentColorBrush).Draw(page, new PointF(0, 0));
            // Right-aligned text drawn at x = width ends at the right edge of the client area; the
            // client label shares the top of the "From" label.
            var layoutResultClient = new PdfTextElement(App.GetLocalizedString("Client").ToUpper(), regularBoldFont, null, accentColorBrush, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoice.Bounds.Top));

            layoutResultInvoice = new PdfTextElement(App.MyCompany.Name + "\n" + App.MyCompany.Address, regularFont).Draw(page, new PointF(0, layoutResultInvoice.Bounds.Bottom + 2));
            layoutResultClient = new PdfTextElement(invoice.BuyerName + "\n" + invoice.BuyerAddress, regularFont, null, null, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultClient.Bounds.Bottom + 2));

            
            
            // The big title goes 40 points below whichever of the sender and client blocks ends
            // lower.
            var layoutResultInvoiceBig = new PdfTextElement(App.GetLocalizedString("Invoice").ToUpper(), headingFont).Draw(page, new PointF(0, Math.Max(layoutResultInvoice.Bounds.Bottom, layoutResultClient.Bounds.Bottom) + 40));

            // With a due date, the right column shows invoice date then due date and the invoice
            // number moves to the left; without one, the right column shows invoice number then
            // invoice date and the left-side elements get empty strings.
            layoutResultInvoiceBig = new PdfTextElement(App.GetLocalizedString(invoice.DueDate.HasValue ? "InvoiceDate" : "InvoiceNo").ToUpper(), regularBoldFont, null, accentColorBrush, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoiceBig.Bounds.Top));
            layoutResultInvoiceBig = new PdfTextElement(invoice.DueDate.HasValue ? invoice.InvoiceDateString : invoice.InvoiceNo, regularFont, null, null, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoiceBig.Bounds.Bottom + 2));

            layoutResultInvoiceBig = new PdfTextElement(App.GetLocalizedString(invoice.DueDate.HasValue ? "DueDate" : "InvoiceDate").ToUpper(), regularBoldFont, null, accentColorBrush, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoiceBig.Bounds.Bottom + 20));

            // Drawn at the top of the second right-hand label so the left label and value line up
            // with it.
            new PdfTextElement(invoice.DueDate.HasValue ? App.GetLocalizedString("InvoiceNo").ToUpper() : "", regularBoldFont, null, accentColorBrush, new PdfStringFormat()).Draw(page, new PointF(0, layoutResultInvoiceBig.Bounds.Top));
            new PdfTextElement(invoice.DueDate.HasValue ? invoice.DueDateString : invoice.InvoiceDateString, regularFont, null, null, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoiceBig.Bounds.Bottom + 2));
            // Only this left-side value updates the layout result, so the item grid is placed from
            // its bottom, level with the right-hand value drawn just before it.
            layoutResultInvoiceBig = new PdfTextElement(invoice.DueDate.HasValue ? invoice.InvoiceNo : "", regularFont, null, null, new PdfStringFormat()).Draw(page, new PointF(0, layoutResultInvoiceBig.Bounds.Bottom + 2));



            // items
            int spacing = 30;
            // Converts the bottom of the header block from client to page coordinates by adding
            // the top margin, plus 30 points; this is the height of the accent bar drawn later on
            // the zero-margin page. The grid itself starts 60 points below the block, so the bar
            // ends between them.
            float headingTop = layoutResultInvoiceBig.Bounds.Bottom + document.PageSettings.Margins.Top + spacing;

            var pdfGrid = new PdfGrid { Style = { Font = regularFont, CellPadding = { All = 10 } } };
            int? descriptionColumnIndex = null;

            var header = pdfGrid.Rows.Add();
            header.Style.Font = regularBoldFont;
            header.Style.TextBrush = accentColorBrush;
            if (invoice.ShowLineNo)
            {
                pdfGrid.Columns.Add(1);
                header.Cells[header.Cells.Count - 1].Value = Settings.ColumnHeader_LineItemNo.ToUpper();
            }
            if (invoice.ShowDescription)
            {
                descriptionColumnIndex = pdfGrid.Columns.Count;
                pdfGrid.Columns.Add(1);
                header.Cells[header.Cells.Count - 1].Value = Settings.ColumnHeader_Description.ToUpper();
            }
            if (invoice.ShowQuantity)
            {
                pdfGrid.Columns.Add(1);
                header.Cells[header.Cells.Count - 1].Value = Settings.ColumnHeader_Quantity.ToUpper();
            }
            if (invoice.ShowUnitPrice)
            {
                pdfGrid.Columns.Add(1);
                header.Cells[header.Cells.Count - 1].Value = Settings.ColumnHeader_UnitPrice.ToUpper();

            }
            if (invoice.ShowTax)
            {
                pdfGrid.Columns.Add(1);
                header.Cells[header.Cells.Count - 1].Value = Settings.ColumnHeader_Tax.ToUpper();
            }
            if (invoice.ShowLineTotal)
            {
                pdfGrid.Columns.Add(1);
                header.Cells[header.Cells.Count - 1].Value = Settings.ColumnHeader_LineTotal.ToUpper();
            }

            foreach (var item in invoice.Items)
            {
                int i = 0;
                var row = pdfGrid.Rows.Add();
                if (invoice.ShowLineNo)
                {
                    row.Cells[i++].Value = (item.OrderIndex + 1).ToString();
                }
                if (invoice.ShowDescription)
                {
                    row.Cells[i++].Value = item.Name;
                }
                if (invoice.ShowQuantity)
                {
                    row.Cells[i++].Value = item.Quantity.ToString(Tools.CurrentCulture);
                }
                if (invoice.ShowUnitPrice)
                {
                    row.Cells[i++].Value = Helper.FormatPrice(item.UnitPrice, invoice.Currency);
                }
                if (invoice.ShowTax)
                {
                    row.Cells[i++].Value = item.TaxPercent.ToString(Tools.CurrentCulture) + "%";
                }
                if (invoice.ShowLineTotal)
                {
                    row.Cells[i++].Value = item.TotalString;
                }
            }

            IterateGrid(pdfGrid, (r, c, cell) =>
            {
                cell.StringFormat.NoClip = true;
                cell.StringFormat.WordWrap = c == descriptionColumnIndex ? PdfWordWrapType.Word : PdfWordWrapType.None;
                // The description column stays left-aligned and wraps; every other cell is
                // centered on one line.
                cell.StringFormat.Alignment = c == descriptionColumnIndex ? PdfTextAlignment.Left : PdfTextAlignment.Center;

                cell.Style.Borders.Left = cell.Style.Borders.Top = cell.Style.Borders.Right = zeroWidthPen;
                // Only bottom borders show: 1 point under the header row and half a point under
                // each item row.
                cell.Style.Borders.Bottom.Width = r == 0 ? 1 : 0.5f;
            });

            AutoFitColumns(pdfGrid, descriptionColumnIndex);

            layoutResultInvoiceBig = pdfGrid.Draw(layoutResultInvoiceBig.Page, new PointF(0, layoutResultInvoiceBig.Bounds.Bottom + spacing * 2));



            // Totals
            var totalsGrid = new PdfGrid();
            // Three columns: title, an empty spacer and value. The spacer takes whatever is left
            // of 250 points.
            totalsGrid.Style.CellPadding = pdfGrid.Style.CellPadding;
            totalsGrid.Style.Font = regularFont;
            totalsGrid.Columns.Add(3);

            foreach (var line in invoice.GetTotalLines(true))
            {
                var row = totalsGrid.Rows.Add();
                row.Cells[0].Value = line.Title.ToUpper();
                row.Cells[2].Value = line.Value;
                row.Cells[0].Style.Font = regularBoldFont;
                row.Cells[0].Style.TextBrush = accentColorBrush;
                if (line.IsBold)
                {
                    row.Cells[2].Style.Font = regularBoldFont;
                }
            }

            IterateGrid(totalsGrid, (r, c, cell) =>
            {
                cell.StringFormat.Alignment = PdfTextAlignment.Center;

                cell.Style.Borders.Left = cell.Style.Borders.Top = cell.Style.Borders.Right = zeroWidthPen;
                cell.Style.Borders.Bottom.Width = r == totalsGrid.Rows.Count - 1 ? 1 : 0.5f;
            });

            AutoFitColumns(totalsGrid, -1);
            // With a line-total column the value column is widened to at least that column's
            // width, so both share the same right-hand column width.
            if (invoice.ShowLineTotal) totalsGrid.Columns[2].Width = Math.Max(totalsGrid.Columns[2].Width, pdfGrid.Columns[pdfGrid.Columns.Count - 1].Width);

            // Example: title 80 and value 90 leaves a spacer of 80 and a 250-point block; if title
            // and value together exceed 250, the spacer is 0 and the block is wider.
            totalsGrid.Columns[1].Width = Math.Max(0, 250 - (totalsGrid.Columns[0].Width + totalsGrid.Columns[2].Width));

            float totalsWidth = totalsGrid.Columns[0].Width + totalsGrid.Columns[1].Width + totalsGrid.Columns[2].Width;
            // Right-aligned half a point inside the items grid's right edge and directly below it,
            // with no gap.
            layoutResultInvoiceBig = totalsGrid.Draw(layoutResultInvoiceBig.Page, new PointF(layoutResultInvoiceBig.Bounds.Right - totalsWidth - 0.5f, layoutResultInvoiceBig.Bounds.Bottom));



            // payment terms
            if (!string.IsNullOrWhiteSpace(invoice.PaymentTermsFinal))
            {
                layoutResultInvoiceBig = new PdfTextElement(App.GetLocalizedString("PaymentTerms").ToUpper(), regularBoldFont, accentColorBrush).Draw(layoutResultInvoiceBig.Page, new PointF(0, layoutResultInvoiceBig.Bounds.Bottom + 20));
                layoutResultInvoiceBig = new PdfTextElement(invoice.PaymentTermsFinal, regularFont).Draw(layoutResultInvoiceBig.Page, new RectangleF(0, layoutResultInvoiceBig.Bounds.Bottom + 2, width, 0));
            }



            // add top color bar
            var documentLoaded = new PdfLoadedDocument(SaveToMemoryStream(document));
            var newDocument = new PdfDocument();
            newDocument.PageSettings.Margins.All = 0;
            foreach (PdfLoadedPage p in documentLoaded.Pages)
            {
                var p2 = newDocument.Pages.Add();

                // add color bar to first page only
                if (newDocument.Pages.Count == 1) p2.Graphics.DrawRectangle(accentLightColorBrush, 0, 0, newDocument.PageSettings.Width, headingTop);

                // draw the template of the loaded document page to the new page
                p2.Graphics.DrawPdfTemplate(p.CreateTemplate(), new PointF(0, 0));
            }

            var stream = SaveToMemoryStream(newDocument);
            // The loaded document is closed only after the new one is saved, since the new pages
            // draw templates taken from it.
            documentLoaded.Close(true);
            return stream;
        }

        /// <summary>
        /// Builds the footer for layout two: an optional small logo at the bottom left followed by
        /// contact and payment info blocks, each under an accent heading, all aligned to the bottom
        /// of the footer.
        /// </summary>
        private static void AddFooter2(PdfDocument document, PdfFont font, PdfFont headingFont, PdfSolidBrush accentColorBrush)
        {
            float width = document.PageSettings.Width - document.PageSettings.Margins.Left - document.PageSettings.Margins.Right;

            var company = App.MyCompany;
            var segments = new[]
            {
                company.ContactInfo,
                company.PaymentInfo
            }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

            uint logoWidth = 0, logoHeight = 0, logoMargin = 0;
            PdfBitmap image = null;
            var logo = App.MyCompany.Logo;
            if (logo != null)
            {
                image = new PdfBitmap(new MemoryStream(logo));

                // Same scaling rule as InsertLogo with LOGO_SIZE_SMALL: height at most 40, width
                // at most 100. The 30-point margin only applies when there is a logo.
                var ratio = Math.Max(image.Height / LOGO_SIZE_SMALL, image.Width / 2.5 / LOGO_SIZE_SMALL);
                logoHeight = (uint)(image.Height / ratio);
                logoWidth = (uint)(image.Width / ratio);
                logoMargin = 30;
            }

            // Text slots share the width left after the logo and its margin; Math.Max keeps the
            // divisor at least 1 when both info blocks are blank.
            var txtSegmentWidth = (width - logoWidth - logoMargin) / Math.Max(1, segments.Length);
            float padding = 10;

            // Text height is the tallest wrapped block plus one heading line and 2 points; the
            // template is then as tall as the larger of that and the logo, plus 10 points of
            // padding.
            float height = (segments.Length == 0 ? 0 : segments.Max(x => font.MeasureString(x, txtSegmentWidth).Height));
            if (segments.Length != 0) height += headingFont.MeasureString("X").Height + 2;

            var bottom = document.Template.Bottom = new PdfPageTemplateElement(0, 0, width, Math.Max(logoHeight, height) + padding);

            if (image != null)
            {
                bottom.Graphics.DrawImage(image, new RectangleF(0, bottom.Height - logoHeight, logoWidth, logoHeight));
            }
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                var size = font.MeasureString(segment, txtSegmentWidth);
                float segmentX = logoWidth + logoMargin + txtSegmentWidth * i + (txtSegmentWidth - size.Width) / 2;

                // Index 1 is always payment info; index 0 is contact info unless that was blank
                // and filtered out, in which case the only block left is payment info.
                string title = App.GetLocalizedString(i == 1 || string.IsNullOrWhiteSpace(company.ContactInfo) ? "PaymentInformation" : "ContactInformation").ToUpper();
                var sizeHeading = headingFont.MeasureString(title);
                float sizeHeadingY = sizeHeading.Height + 2;
                // The heading sits just above its block, and each block is bottom-aligned, so
                // blocks of different heights end on the same line.
                bottom.Graphics.DrawString(title, headingFont, accentColorBrush, new PointF(segmentX, bottom.Height - size.Height - sizeHeadingY));

                bottom.Graphics.DrawString(segment, font, PdfBrushes.Black, new PointF(segmentX, bottom.Height - size.Height));
            }
        }


        /// <summary>
        /// Plain layout with a logo at the top right, an underlined one-line company address, buyer
        /// address, right-aligned contact and date lines, the invoice number as a heading, an items
        /// grid without header styling beyond bold, totals and optional payment terms.
        /// </summary>
        public static async Task<MemoryStream> CreateTemplate3(Invoice invoice)
        {
            var zeroWidthPen = new PdfPen(PdfColor.Empty, 0.1f);
            var fontBytes = await GetFontAsync(Settings.PdfFont);

            using var fontStream = new MemoryStream(fontBytes);
            var regularFont = new PdfTrueTypeFont(fontStream, 10, PdfFontStyle.Regular);
            var underlinedRegularFont = new PdfTrueTypeFont(fontStream, 10, PdfFontStyle.Underline);
            var regularBoldFont = new PdfTrueTypeFont(fontStream, 10, PdfFontStyle.Bold);
            var headingFont = new PdfTrueTypeFont(fontStream, 16, PdfFontStyle.Bold);

            var document = new PdfDocument();
            AddFooter3(document, regularFont);
            
            var page = document.Pages.Add();
            float width = page.GetClientSize().Width;

            // Header
            var layoutResultInvoice = InsertLogo(page, new PdfLayoutResult(page, new RectangleF(0, 20, 0, 0)));
            // Name and address are trimmed and their line breaks replaced by ", " so they print on
            // one underlined line at a fixed y of 100.
            var textElement = new PdfTextElement((App.MyCompany.Name + "\n" + App.MyCompany.Address).Trim().Replace("\n", ", "), underlinedRegularFont);
            var layoutResultCompany = textElement.Draw(page, new PointF(0, 100));
            layoutResultInvoice = new PdfTextElement(invoice.BuyerName + "\n" + invoice.BuyerAddress, regularFont).Draw(page, new PointF(0, layoutResultCompany.Bounds.Bottom + 8));

            // invoice information
            layoutResultInvoice = new PdfTextElement(App.MyCompany.ContactInfo, regularFont, null, null, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoice.Bounds.Bottom));
            layoutResultInvoice = new PdfTextElement(App.GetLocalizedString("InvoiceDate") + ": " + invoice.InvoiceDateString, regularFont, null, null, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoice.Bounds.Bottom));
            if (invoice.DueDate != null)
                layoutResultInvoice = new PdfTextElement(App.GetLocalizedString("DueDate") + ": " + invoice.DueDateString, regularFont, null, null, new PdfStringFormat(PdfTextAlignment.Right)).Draw(page, new PointF(width, layoutResultInvoice.Bounds.Bottom));

            layoutResultInvoice = new PdfTextElement(invoice.InvoiceNoString, headingFont).Draw(page, new PointF(0, layoutResultInvoice.Bounds.Bottom + 30));



            // items
            var pdfGrid = new PdfGrid { Style = { Font = regularFont, CellPadding = { All = 4 } } };

            int? descriptionColumnIndex = null;
            var headerRow = pdfGrid.Rows.Add();
            headerRow.Style.Font = regularBoldFont;
            if (invoice.ShowLineNo)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_LineItemNo;
            }
            if (invoice.ShowDescription)
            {
                descriptionColumnIndex = pdfGrid.Columns.Count;
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_Description;
            }
            if (invoice.ShowQuantity)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_Quantity;
            }
            if (invoice.ShowUnitPrice)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_UnitPrice;

            }
            if (invoice.ShowTax)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_Tax;
            }
            if (invoice.ShowLineTotal)
            {
                pdfGrid.Columns.Add(1);
                headerRow.Cells[headerRow.Cells.Count - 1].Value = Settings.ColumnHeader_LineTotal;
            }

            foreach (var item in invoice.Items)
            {
                int i = 0;
                var row = pdfGrid.Rows.Add();
                if (invoice.ShowLineNo)
                {
                    row.Cells[i++].Value = (item.OrderIndex + 1).ToString();
                }
                if (invoice.ShowDescription)
                {
                    row.Cells[i++].Value = item.Name;
                }
                if (invoice.ShowQuantity)
                {
                    row.Cells[i++].Value = item.Quantity.ToString(Tools.CurrentCulture);
                }
                if (invoice.ShowUnitPrice)
                {
                    row.Cells[i++].Value = Helper.FormatPrice(item.UnitPrice, invoice.Currency);
                }
                if (invoice.ShowTax)
                {
                    row.Cells[i++].Value = item.TaxPercent.ToString(Tools.CurrentCulture) + "%";
                }
                if (invoice.ShowLineTotal)
                {
                    row.Cells[i++].Value = item.TotalString;
                }
            }

            IterateGrid(pdfGrid, (r, c, cell) =>
            {
                // Columns after the description column are right-aligned; a null index makes that
                // comparison false, so without a description every column but the first is
                // right-aligned. With line number, description and quantity, only quantity (index
                // 2) is right-aligned.
                if (c > descriptionColumnIndex || descriptionColumnIndex == null && c > 0) cell.StringFormat.Alignment = PdfTextAlignment.Right;
                cell.StringFormat.NoClip = true;
                cell.StringFormat.WordWrap = c == descriptionColumnIndex ? PdfWordWrapType.Word : PdfWordWrapType.None;

                cell.Style.Borders.All = zeroWidthPen;
            });

            AutoFitColumns(pdfGrid, descriptionColumnIndex);

            layoutResultInvoice = pdfGrid.Draw(layoutResultInvoice.Page, new PointF(0, layoutResultInvoice.Bounds.Bottom + 10));



            // Totals
            var totalsGrid = new PdfGrid();
            totalsGrid.Style.CellPadding = pdfGrid.Style.CellPadding;
            // Totals rows use 1 point of top and bottom padding so the lines stay tight.
            totalsGrid.Style.CellPadding.Top = totalsGrid.Style.CellPadding.Bottom = 1;
            totalsGrid.Style.Font = regularFont;
            totalsGrid.Columns.Add(2);
            totalsGrid.Columns[1].Format.Alignment = PdfTextAlignment.Right;

            foreach (var line in invoice.GetTotalLines(true))
            {
                var row = totalsGrid.Rows.Add();
                row.Cells[0].Value = line.Title;
                row.Cells[1].Value = line.Value;
                if (line.IsBold) row.Style.Font = regularBoldFont;

                foreach (PdfGridCell cell in row.Cells)
                {
                    cell.Style.Borders.All = zeroWidthPen;
                }
            }

            // Fits the totals columns and places the grid so it ends half a point inside the items
            // grid's right edge, 20 points below it.
            layoutResultInvoice = totalsGrid.Draw(layoutResultInvoice.Page, new PointF(layoutResultInvoice.Bounds.Right - MeasureWidth(totalsGrid, true) - 0.5f, layoutResultInvoice.Bounds.Bottom + 20));



            // payment terms
            if (!string.IsNullOrWhiteSpace(invoice.PaymentTermsFinal)) 
                layoutResultInvoice = new PdfTextElement(invoice.PaymentTermsFinal, regularFont).Draw(layoutResultInvoice.Page, new RectangleF(0, layoutResultInvoice.Bounds.Bottom + 20, width, 0));

            return SaveToMemoryStream(document);
        }

        /// <summary>
        /// Builds the footer for layout three: a single centered line of payment information; with
        /// blank payment info no bottom template is set at all.
        /// </summary>
        private static void AddFooter3(PdfDocument document, PdfTrueTypeFont font)
        {
            if (string.IsNullOrWhiteSpace(App.MyCompany.PaymentInfo)) return;

            float width = document.PageSettings.Width - document.PageSettings.Margins.Left - document.PageSettings.Margins.Right;


            // Line breaks become " – " so the payment info fits on one line; it is measured
            // unwrapped, so a long line can be wider than the footer.
            string segment = App.GetLocalizedString("PaymentInformation") + ": " + App.MyCompany.PaymentInfo.Replace("\n", " – ");
            float padding = 10;
            var size = font.MeasureString(segment);
            float height = size.Height;

            var bottom = document.Template.Bottom = new PdfPageTemplateElement(0, 0, width, height + padding);
            // The text is drawn 10 points down, centered; the template is its height plus those 10
            // points.
            bottom.Graphics.DrawString(segment, font, PdfBrushes.Black, new PointF((width - size.Width) / 2, padding));
        }
    }
}
