using Xunit;

namespace SubTotal.Tests
{
    public class ListTests
    {
        const string Import = "intent zenvafen.subtotal.IMPORT_INVOICE version=", Filter = "menu Filter by status";
        const string Group0 = "[row 0] [tap]  imageView: [image 1x1]  grouping_title: ", Acme1 = "[row 0] [tap]  buyer_name: \"Acme\"  grand_total: \"$100.00\"  invoice_no: \"#1\"";

        static void Has(string screen, params string[] parts)
        {
            foreach (string part in parts)
                Assert.Contains(part, screen);
        }

        // Adds an invoice dated `date` with one item of quantity 1.
        static string Add(Phone phone, string date, string client, string item, string price)
        {
            return phone.Run("tap btnAdd", "date invoice_date " + date, "tap client", "type buyer_name " + client, "type buyer_address x", "dialog positive",
                "tap btn_add_item", "type desc " + item, "type amount 1", "type price_input " + price, "dialog positive", "back");
        }

        static string Group(Phone phone, int grouping)
        {
            return phone.Run("menu Settings", "pick settings_pdf_grouping " + grouping, "back");
        }

        [Fact]
        public void LongPressDuplicatesDeletesAndMarksInvoices()
        {
            string folder;
            using (var phone = new Phone())
            {
                folder = phone.Folder;
                phone.AddInvoice("Acme", "Design;2;50");
                Has(phone.Run("long recyclerInvoices 0", "menu Duplicate"), "[row 0] [tap]  buyer_name: \"Acme\"  grand_total: \"$100.00\"  invoice_no: \"#2\"");
                Has(phone.Run("long recyclerInvoices 0", "menu Delete", "dialog negative"), "recyclerInvoices: 2 rows");
                Has(phone.Run("long recyclerInvoices 0", "menu Delete", "dialog positive"), "recyclerInvoices: 1 rows\n" + Acme1);

                Has(phone.Run("long recyclerInvoices 0", "menu Mark as", "menu Paid"), "status_cardview: #FF34C759  status_text: \"Paid\"");
                Has(phone.Run("long recyclerInvoices 0", "menu Mark as"), "[0] Draft\n");
                Has(phone.Run("menu Draft", "long recyclerInvoices 0", "menu Mark as", "menu Sent"), "status_cardview: #FF5856D6  status_text: \"Sent\"");
            }
            using var again = new Phone(folder);
            Has(again.Run("screen"), "recyclerInvoices: 1 rows\n" + Acme1, "status_text: \"Sent\"");
        }

        [Fact]
        public void GroupByClientAndMonthExpandsAndCollapses()
        {
            using var phone = new Phone();
            Add(phone, "2020-03-05", "Acme", "Design", "50");
            Add(phone, "2020-04-02", "Bolt", "Hosting", "15");
            Add(phone, "2020-04-20", "Acme", "Support", "20");

            Has(Group(phone, 4), "recyclerInvoices: 2 rows", Group0 + "\"Acme\"  invoice_amount: \"2 invoices\"  grand_total: \"$70.00\"",
                "grouping_title: \"Bolt\"  invoice_amount: \"1 invoices\"");
            Has(phone.Run("tap recyclerInvoices 0"), "recyclerInvoices: 4 rows", "[row 2] [tap]  buyer_name: \"Acme\"  grand_total: \"$50.00\"");
            Has(phone.Run("tap recyclerInvoices 0"), "recyclerInvoices: 2 rows");

            Has(Group(phone, 2), Group0 + "\"April 2020\"  invoice_amount: \"2 invoices\"", "grouping_title: \"March 2020\"  invoice_amount: \"1 invoices\"");

            // An edited invoice moves to its new month, a new one lands in its own (collapsed) group
            Has(phone.Run("tap recyclerInvoices 0", "tap recyclerInvoices 1", "date invoice_date 2020-03-10", "back"),
                "grouping_title: \"April 2020\"  invoice_amount: \"1 invoices\"", "grouping_title: \"March 2020\"  invoice_amount: \"2 invoices\"");
            Has(Add(phone, "2020-05-01", "Cory", "Audit", "5"), "recyclerInvoices: 4 rows", Group0 + "\"May 2020\"  invoice_amount: \"1 invoices\"");
        }

        [Fact]
        public void SearchAndStateFilterNarrowTheList()
        {
            using var phone = new Phone();
            phone.AddInvoice("Acme", "Design;2;50");
            phone.AddInvoice("Bolt", "Hosting;1;15");
            phone.AddInvoice("Acme", "Support;3;20");
            phone.Run("long recyclerInvoices 0", "menu Mark as", "menu Paid");

            Has(phone.Run("type action_search bol"), "recyclerInvoices: 1 rows\n[row 0] [tap]  buyer_name: \"Bolt\"");
            Has(phone.Run("type action_search SUPPORT"), "recyclerInvoices: 1 rows\n[row 0] [tap]  buyer_name: \"Acme\"  grand_total: \"$60.00\"");
            Has(phone.Run("type action_search nothing"), "recyclerInvoices: 0 rows\nnoItemsBody: \"No invoices match your search.\"");

            Has(phone.Run("type action_search acme", Filter, "menu Draft"), "recyclerInvoices: 1 rows\n" + Acme1);
            Has(phone.Run(Filter, "menu Sent"), "recyclerInvoices: 0 rows");
            Has(phone.Run("tap action_search", "tap action_search"), "action_search: [search]\n", "recyclerInvoices: 3 rows");

            Has(phone.Run(Filter, "menu Paid"), "recyclerInvoices: 1 rows");
            Has(phone.Run(Filter, "menu All"), "recyclerInvoices: 3 rows");
        }

        [Fact]
        public void WorkingHoursInvoiceOpensUnsavedAndANewerFormatIsRefused()
        {
            using var phone = new Phone();
            string json = "{\"Currency\":\"€\",\"Items\":[{\"Name\":\"Consulting\",\"Quantity\":7.5,\"UnitPrice\":80},{\"Name\":\"Travel\",\"Quantity\":1.333,\"UnitPrice\":30}]}";
            Has(phone.Run(Import + "1 minAppVersion=2.0 invoiceJson='" + json + "'"), "== InvoiceActivity", "currency: [pick] \"EUR\"",
                "[row 0] [tap]  description: \"Consulting\"  amount_unit_price: \"7.5 × €80.00\"",
                "[row 1] [tap]  description: \"Travel\"  amount_unit_price: \"1.33 × €30.00\"  total_price: \"€39.90\"");
            Has(phone.Run("back"), "recyclerInvoices: 1 rows", "grand_total: \"€639.90\"");

            string screen = phone.Run(Import + "2 minAppVersion=2.5 invoiceJson='{\"Items\":[]}'");
            Assert.StartsWith("== MainActivity", screen);
            Has(screen, "toast: This invoice comes from a newer version of Working Hours. Please update SubTotal to version 2.5 or later.", "recyclerInvoices: 1 rows");
        }

        [Fact]
        public void WeekAndStatusGroupsFollowTheirInvoices()
        {
            using var phone = new Phone();
            Add(phone, "2020-04-08", "Acme", "Design", "50");
            Add(phone, "2020-04-09", "Bolt", "Hosting", "15");

            // Week groups are titled with the week that holds the invoice date (Sunday first in en-US)
            Has(Group(phone, 1), "grouping_title: \"4/5/2020 - 4/11/2020\"  invoice_amount: \"2 invoices\"");

            Has(Group(phone, 5), "grouping_title: \"Draft\"  invoice_amount: \"2 invoices\"");
            Has(phone.Run("tap recyclerInvoices 0", "long recyclerInvoices 1", "menu Mark as", "menu Sent"),
                "grouping_title: \"Draft\"  invoice_amount: \"1 invoices\"", "grouping_title: \"Sent\"  invoice_amount: \"1 invoices\"");

            // A sent invoice past its due date is due: own colour, group and filter
            Has(phone.Run("tap recyclerInvoices 2", "tap recyclerInvoices 3", "date due_date 2020-05-01", "back"), "grouping_title: \"Due\"");
            Has(phone.Run("tap recyclerInvoices 2"), "status_cardview: #FFFF9500  status_text: \"Due\"");
            string screen = phone.Run(Filter, "menu Due");
            Assert.Contains("recyclerInvoices: 2 rows", screen);
            Assert.DoesNotContain("grouping_title: \"Draft\"", screen);

            // Deleting the last invoice of a group removes the group
            screen = phone.Run(Filter, "menu All", "long recyclerInvoices 1", "menu Delete", "dialog positive");
            Assert.Contains("recyclerInvoices: 2 rows", screen);
            Assert.DoesNotContain("grouping_title: \"Draft\"", screen);
        }
    }
}
