using Xunit;

namespace SubTotal.Tests
{
    public class InvoiceTests
    {
        [Fact]
        public void StartShowsTheEmptyInvoiceList()
        {
            using var phone = new Phone();
            string screen = phone.Run("screen");
            Assert.Contains("== MainActivity", screen);
            Assert.Contains("recyclerInvoices: 0 rows", screen);
            Assert.Contains("No invoices yet", screen);
        }

        [Fact]
        public void UpArrowsOfAboutSettingsAndProScreenReturnToTheList()
        {
            using var phone = new Phone();
            Assert.StartsWith("== MainActivity", phone.Run("menu action_about", "tap app_bar"));
            Assert.StartsWith("== MainActivity", phone.Run("menu action_settings", "tap toolbar"));
            Assert.StartsWith("== MainActivity", phone.Run("menu action_pro", "tap app_bar"));
        }

        [Fact]
        public void CreateInvoiceListsItWithItsTotal()
        {
            using var phone = new Phone();
            phone.Run("tap btnAdd", "pick currency 43", "date due_date 2027-01-15");
            string screen = phone.AddInvoice("Acme Corp", "Design work;10;50;20", "Hosting;2;15");
            Assert.Contains("recyclerInvoices: 1 rows", screen);
            Assert.Contains("buyer_name: \"Acme Corp\"  grand_total: \"€636.00\"", screen);

            screen = phone.Run("tap recyclerInvoices 0");
            Assert.Contains("due_date: [pick] \"1/15/2027\"", screen);
            Assert.Contains("currency: [pick] \"EUR\"", screen);
            Assert.Contains("title: \"Tax (20%)\"  value: \"€106.00\"", screen);
        }

        [Fact]
        public void NewInvoiceNumberCountsUpTheLastNumberOfTheNewest()
        {
            using var phone = new Phone();
            phone.Run("tap btnAdd", "type invoice_no 2024-009", "tap client", "type buyer_name Acme Corp", "dialog positive", "back");
            Assert.Contains("invoice_no: [edit] \"2024-010\"", phone.Run("tap btnAdd"));

            phone.Run("type invoice_no 20261211000001", "tap client", "type buyer_name Acme Corp", "dialog positive", "back");
            Assert.Contains("invoice_no: [edit] \"20261211000002\"", phone.Run("tap btnAdd"));
        }

        [Fact]
        public void PickedClientSuggestionFillsThatClientsAddress()
        {
            using var phone = new Phone();
            phone.AddInvoice("Acme Corp");
            phone.Run("tap btnAdd", "tap client", "type buyer_name Beta LLC", "type buyer_address 9 Side Rd", "dialog positive", "back");
            string screen = phone.Run("tap btnAdd", "tap client", "type buyer_name Be", "pick buyer_name 0");
            Assert.Contains("buyer_address: [edit] \"9 Side Rd\"", screen);
        }

        [Fact]
        public void EditInvoiceReordersAndDeletesItemsAndRejectsABadQuantity()
        {
            using var phone = new Phone();
            phone.AddInvoice("Acme Corp", "Design work;10;50;20", "Hosting;2;15");

            string screen = phone.Run("tap recyclerInvoices 0", "tap line_items 0", "type amount abc");
            Assert.Contains("amount: [edit] \"abc\" error=\"Invalid value\"", screen);
            Assert.Contains("amount_unit_price: \"10 × $50.00\"", screen);

            screen = phone.Run("type amount 4", "dialog positive", "drag line_items 1 0", "back", "tap recyclerInvoices 0");
            Assert.Matches("row 0.*Hosting(.|\n)*row 1.*Design work", screen);

            screen = phone.Run("tap line_items 0", "dialog negative");
            Assert.Contains("line_items: 1 rows", screen);
            Assert.Contains("title: \"Total\"  value: \"$240.00\"", screen);

            screen = phone.Run("back");
            Assert.Contains("grand_total: \"$240.00\"", screen);
        }
    }
}
