/*
 * Plain data for an invoice built from working hours: a currency string and items, each carrying a
 * name, a decimal quantity and a unit price.
 */
using System.Collections.Generic;
using Android.Content;
using MeltaRo;
using SQLite;

namespace SubTotal
{
    [PreserveAttribute(AllMembers = true)]
    public class WorkingHoursInvoice
    {
        public string Currency { get; set; }
        public List<WorkingHoursInvoiceItem> Items { get; set; }
    }
    [PreserveAttribute(AllMembers = true)]
    public class WorkingHoursInvoiceItem
    {
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
    }
}
