using System.IO;
using System.IO.Compression;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace SubTotal.Tests
{
    public class CompanyDataTests
    {
        [Fact]
        public void CompanyDetailsSurviveARestart()
        {
            string folder;
            using (var phone = new Phone())
            {
                folder = phone.Folder;
                phone.Run("tab 1", "type name Acme Ltd", "type address 5 High St", "type contactInfo a@b.c", "type paymentInfo IBAN 42");
            }
            using var again = new Phone(folder);
            string screen = again.Run("tab 1");
            Assert.Contains("companyPicker: [pick] \"Acme Ltd\"", screen);
            Assert.Contains("address: [edit] \"5 High St\"\n(Contact information)\n  contactInfo: [edit] \"a@b.c\"", screen);
            Assert.Contains("paymentInfo: [edit] \"IBAN 42\"", screen);
        }

        [Fact]
        public void PaletteAndWheelColoursReachTheFieldAndThePdfAccent()
        {
            using var phone = new Phone();
            Assert.Contains("colorPicker: [pick] \"#FF5500\"", phone.Run("tab 1", "tap colorPicker", "tap color_grid 2"));
            string screen = phone.Run("tap colorPicker");
            Assert.Contains("[row 2] [tap]  [colour #FFFF5500 + ", screen);
            Assert.Contains("[row 3] [tap]  [colour #FFFFAA00]", screen);

            // The wheel starts at the colour (a zero channel must not spoil the brightness).
            Assert.Contains("brightness_seek_bar: [bar] 1.00 #FFFF5500", phone.Run("dialog positive"));
            screen = phone.Run("type color_wheel #00FF00", "type brightness_seek_bar 0.5", "dialog positive");
            Assert.Contains("colorPicker: [pick] \"#008000\"", screen);

            phone.Run("tab 0");
            phone.AddInvoice("Acme Corp", "Design;1;50");
            phone.Run("long recyclerInvoices 0", "menu PDF", "dialog 0");
            Assert.Contains("0 0.502 0 rg", PdfContent(Path.Combine(phone.Folder, "cache", "Invoice #1.pdf")));
        }

        [Fact]
        public void PngAndJpegLogosAreStoredAsPngAt700()
        {
            using var phone = new Phone();
            string png = Image(2000, 1000, ".png"), jpeg = Image(1000, 2000, ".jpg"), small = Image(300, 200, ".jpg");
            Assert.Contains("btnCompanyLogo: [button] [image 700x350]", phone.Run("tab 1", "tap btnCompanyLogo", "result ok " + png));
            Assert.Contains("btnCompanyLogo: [button] [image 350x700]", phone.Run("tap btnCompanyLogo", "result ok " + jpeg));
            Assert.Contains("btnCompanyLogo: [button] [image 350x700]", phone.Run("tab 0", "tab 1"));

            // A large picture that cannot be decoded keeps the logo.
            string broken = Path.Combine(Path.GetTempPath(), "subtotal-logo-broken.png");
            File.WriteAllBytes(broken, File.ReadAllBytes(png)[..200]);
            Assert.Contains("btnCompanyLogo: [button] [image 350x700]", phone.Run("tap btnCompanyLogo", "result ok " + broken));
            byte[] logo = StoredLogo(phone);
            Assert.Equal("PNG", SixLabors.ImageSharp.Image.DetectFormat(logo).Name);
            Assert.Equal(700, SixLabors.ImageSharp.Image.Identify(logo).Height);

            // A logo within 700 px is kept as picked.
            phone.Run("tap btnCompanyLogo", "result ok " + small, "tab 0");
            Assert.Equal(File.ReadAllBytes(small), StoredLogo(phone));

            Assert.EndsWith("btnCompanyLogo: [button] \"Pick logo\"\n", phone.Run("tab 1", "tap btnRemoveLogo"));
        }

        [Fact]
        public void CompaniesKeepTheirOwnInvoicesAndDeletingOneWithInvoicesAsksTwice()
        {
            using var phone = new Phone();
            phone.AddInvoice("Alice", "Design;1;50");
            string screen = phone.Run("tab 1", "pick companyPicker 1");
            Assert.Contains("companyPicker: [pick] \"New company\" choices: 0=My company | 1=New company | 2=Add company", screen);
            Assert.Contains("recyclerInvoices: 0 rows", phone.Run("type name Second", "tab 0"));
            Assert.Contains("buyer_name: \"Alice\"", phone.Run("tab 1", "pick companyPicker 0", "tab 0"));

            // An empty company goes after one confirmation.
            screen = phone.Run("tab 1", "pick companyPicker 1", "menu Delete company");
            Assert.Contains("Do you really want to delete this company?", screen);
            screen = phone.Run("dialog positive");
            Assert.DoesNotContain("-- dialog", screen);
            Assert.Contains("choices: 0=My company | 1=Add company", screen);
            Assert.DoesNotContain("Delete company", screen);

            screen = phone.Run("pick companyPicker 1", "type name Third", "pick companyPicker 0", "menu Delete company", "dialog positive");
            Assert.Contains("This company still has invoices.", screen);
            screen = phone.Run("dialog positive");
            Assert.Contains("companyPicker: [pick] \"Third\" choices: 0=Third | 1=Add company", screen);
            Assert.Contains("recyclerInvoices: 0 rows", phone.Run("tab 0"));
        }

        [Fact]
        public void ExportResetAndImportBringTheInvoicesBack()
        {
            using var phone = new Phone();
            phone.AddInvoice("Alice", "Design;1;50");
            Assert.Contains("toolbar: [toolbar] \"PDF\"  [tap toolbar = navigate up]\ntab_layout: tabs: [0] file_document * | [1] database", phone.Run("menu Settings"));
            Assert.Contains("toolbar: [toolbar] \"Data\"", phone.Run("tab 1"));

            string export = Path.Combine(phone.Folder, "export.st"), bad = Path.Combine(phone.Folder, "notes.txt");
            File.WriteAllText(bad, "not a database");
            Assert.Contains("toast: Database exported", phone.Run("pref pref_export_database", "dialog 0", "result ok " + export));
            Assert.Equal(0x1f, File.ReadAllBytes(export)[0]);
            Assert.Contains("intent: send type=application/octet-stream stream=" + phone.Folder + "/cache/SubTotal.st (chooser", phone.Run("pref pref_export_database", "dialog 1"));

            string screen = phone.Run("pref pref_reset_database", "dialog positive");
            Assert.Contains("toast: Database reset", screen);
            Assert.Contains("recyclerInvoices: 0 rows", screen);
            Assert.Contains("companyPicker: [pick] \"My company\" choices: 0=My company | 1=Add company", phone.Run("tab 1"));

            screen = phone.Run("menu Settings", "tab 1", "pref pref_import_database", "dialog positive", "result ok " + bad);
            Assert.Contains("toast: The database could not be imported (", screen);
            screen = phone.Run("pref pref_import_database", "dialog positive", "result ok " + export);
            Assert.Contains("toast: Database imported", screen);
            Assert.Contains("buyer_name: \"Alice\"", screen);
        }

        [Fact]
        public void AboutEntriesAct()
        {
            using var phone = new Phone();
            string screen = phone.Run("menu About");
            Assert.Contains("pref about_title: \"SubTotal\" - \"Version 2.0\"", screen);
            Assert.Contains("intent: mail mailto: email=feedback@apps.example subject=\"Feedback SubTotal (Android - v2.0)\"", phone.Run("pref about_sendmail"));
            Assert.Contains("browser: https://play.google.com/store/apps/details?id=zenvafen.subtotal", phone.Run("pref about_rate"));
            Assert.Contains("browser: https://play.google.com/store/apps/dev?id=", phone.Run("back", "pref about_moreapps"));
            Assert.Contains("text=\"\\nhttps://play.google.com/store/apps/details?id=zenvafen.subtotal\"", phone.Run("back", "pref about_share"));
        }

        static string Image(int width, int height, string extension)
        {
            string path = Path.Combine(Path.GetTempPath(), "subtotal-logo-" + width + "x" + height + extension);
            using var image = new Image<Rgba32>(width, height, new Rgba32(200, 30, 30));
            image.Save(path);
            return path;
        }

        static byte[] StoredLogo(Phone phone)
        {
            using var db = new SQLite.SQLiteConnection(Path.Combine(phone.Folder, "files", "data.db"));
            return db.ExecuteScalar<byte[]>("select Logo from Companies");
        }

        // The PDF's content streams, inflated.
        static string PdfContent(string path)
        {
            byte[] pdf = File.ReadAllBytes(path);
            string raw = Encoding.Latin1.GetString(pdf), text = "";
            for (int i = raw.IndexOf("stream\n"); i >= 0; i = raw.IndexOf("stream\n", i + 1))
                try { text += new StreamReader(new ZLibStream(new MemoryStream(pdf, i + 7, pdf.Length - i - 7), CompressionMode.Decompress)).ReadToEnd(); }
                catch (InvalidDataException) { }
            return text;
        }
    }
}
