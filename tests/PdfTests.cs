using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace SubTotal.Tests
{
    public class PdfTests
    {
        // The PDF's text as pdftotext (poppler-utils) reads it; pages are split by form feeds.
        static string Text(string pdf)
        {
            var p = Process.Start(new ProcessStartInfo("pdftotext", new[] { pdf, "-" }) { RedirectStandardOutput = true });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        // The file the screen's view or share intent names.
        static string Sent(string screen) => Regex.Match(screen, "intent: (?:view (.*?) type=|send .*stream=\"(.*?)\")").Groups.Values.Skip(1).First(g => g.Success).Value;

        static Phone WithInvoice(int items = 1)
        {
            var phone = new Phone();
            phone.AddInvoice("Acme Corp", Enumerable.Range(1, items).Select(i => "Design work " + i + ";10;50;20").ToArray());
            return phone;
        }

        [Fact]
        public void ViewFromTheListShowsTheInvoiceWithFilledPaymentTerms()
        {
            using var phone = WithInvoice();
            phone.Run("tap recyclerInvoices 0", "date due_date 2027-01-15", "type payment_terms Dear {client}, pay {total} by {date_due}.", "back");

            string screen = phone.Run("long recyclerInvoices 0", "menu PDF", "menu View PDF");
            Assert.Contains("intent: view " + phone.Folder + "/cache/Invoice #1.pdf type=application/pdf", screen);
            string text = Text(Sent(screen));
            Assert.Contains("Acme Corp\n1 Main St", text);
            Assert.Contains("Design work 1", text);
            Assert.Contains("TAX (20%)", text);
            Assert.Contains("Dear Acme Corp, pay $600.00 by 1/15/2027.", text);
            Assert.Contains("My company", text);
            Assert.DoesNotContain("Created by SubTotal", text);
        }

        [Fact]
        public void ViewFromAnEmptyNewInvoiceKeepsNoInvoice()
        {
            using var phone = new Phone();
            string screen = phone.Run("tap btnAdd", "menu PDF", "menu View PDF");
            Assert.Contains("TOTAL\n\nMy company\n\n$0.00", Text(Sent(screen)));
            Assert.Contains("recyclerInvoices: 0 rows", phone.Run("back"));
        }

        [Fact]
        public void SaveFromTheInvoiceScreenWritesThePickedFile()
        {
            using var phone = WithInvoice();
            string file = Path.Combine(phone.Folder, "picked.pdf");
            phone.Run("menu action_settings", "pick settings_pdf_layout 2", "back", "tap recyclerInvoices 0");

            Assert.Contains("save document \"Invoice #1\" (application/pdf)", phone.Run("menu PDF", "menu Save PDF"));
            Assert.DoesNotContain("toast:", phone.Run("result cancel"));
            Assert.False(File.Exists(file));

            Assert.Contains("toast: File saved", phone.Run("menu PDF", "menu Save PDF", "result ok " + file));
            string text = Text(file);
            Assert.Contains("Invoice #1", text);
            Assert.Contains("Invoice date:", text);
            Assert.Contains("Design work 1", text);
        }

        [Fact]
        public void ShareSendsThePdfWithTheCompanyLogo()
        {
            using var phone = new Phone();
            string logo = Path.Combine(phone.Folder, "logo.png");
            using (var image = new Image<Rgba32>(300, 120, Color.Teal))
                image.SaveAsPng(logo);
            phone.Run("tab 1", "tap btnCompanyLogo", "result ok " + logo, "tab 0");
            phone.AddInvoice("Acme Corp", "Design work;10;50;20");

            string screen = phone.Run("long recyclerInvoices 0", "menu PDF", "menu Share PDF");
            Assert.Contains("intent: send type=application/pdf subject=\"Invoice #1\"", screen);
            Assert.Contains("(chooser \"Share invoice\")", screen);
            string pdf = Sent(screen);
            Assert.Contains("Design work", Text(pdf));
            Assert.Contains("/Subtype /Image", File.ReadAllText(pdf, System.Text.Encoding.Latin1));
        }

        [Fact]
        public void SettingsTabPreviewsTheDemoInvoiceInItsLayoutFontLanguageAndColumns()
        {
            using var phone = new Phone();
            phone.Run("menu action_settings", "pick settings_pdf_layout 1", "pick settings_pdf_font 0", "pick settings_pdf_language 1");
            string screen = phone.Run("type settings_pdf_titles_total Zeilensumme", "pick settings_pdf_list_tax 1", "tap settings_pdf_btn");
            Assert.Contains("settings_pdf_titles_name: [edit] \"Beschreibung\"", screen);
            string pdf = Sent(screen);
            string text = Text(pdf);
            Assert.Contains("RECHNUNG", text);
            Assert.Contains("ZAHLUNGSBEDINGUNGEN", text);
            Assert.Contains("BESCHREIBUNG", text);
            Assert.Contains("ZEILENSUMME", text);
            Assert.Contains("MWST. (8.5%)", text);
            Assert.DoesNotMatch(@"(?<!\()8\.5%", text);
            Assert.Contains("Jane Sample", text);
            Assert.Contains("+Merriweather", File.ReadAllText(pdf, System.Text.Encoding.Latin1));

            screen = phone.Run("tap settings_pdf_titles_reset");
            Assert.Contains("settings_pdf_titles_total: [edit] \"Betrag\"", screen);
            Assert.Contains("settings_pdf_list_tax: [pick] \"When needed\"", screen);
        }

        // Layout 2 with a tax heading so long that the totals' title and value columns pass the table's 250 points.
        [Fact]
        public void Layout2TotalsFitALongTaxHeading()
        {
            using var phone = new Phone();
            phone.Run("menu action_settings", "pick settings_pdf_layout 1", "type settings_pdf_titles_tax Sales tax and service charge", "back");
            phone.AddInvoice("Acme Corp", "Design work;10;50;20");

            string screen = phone.Run("long recyclerInvoices 0", "menu PDF", "menu View PDF");
            Assert.DoesNotContain("toast:", screen);
            Assert.Contains("SALES TAX AND SERVICE CHARGE (20%)\n\n$100.00", Text(Sent(screen)));
        }

        // Without pro (the trial over, as Settings keeps it), every page's footer carries the watermark and its link;
        // a long invoice breaks onto further pages, each with the footer.
        [Fact]
        public void WithoutProEveryPageCarriesTheLinkedWatermark()
        {
            var phone = WithInvoice(40);
            phone.Dispose();
            string prefs = Directory.GetFiles(Path.Combine(phone.Folder, "shared_prefs"), "*_preferences.json")[0];
            var json = JsonNode.Parse(File.ReadAllText(prefs));
            json["trialEndDate"] = DateTimeOffset.Now.AddDays(-1).UtcTicks;
            File.WriteAllText(prefs, json.ToJsonString());
            using var again = new Phone(phone.Folder);

            string pdf = Sent(again.Run("dialog negative", "long recyclerInvoices 0", "menu PDF", "menu View PDF"));
            string[] pages = Text(pdf).Split('\f', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, pages.Length);
            Assert.Contains("Design work 40", pages[1]);
            Assert.All(pages, page => Assert.Contains("My company", page));
            Assert.All(pages, page => Assert.Contains("Created by SubTotal", page));
            Assert.Equal(2, Regex.Matches(File.ReadAllText(pdf), "/URI *\\(https://invoice-app.example/subtotal\\)").Count);
        }
    }
}
