/*
 * Defines the small model types used around invoices. Client is built from an invoice's buyer
 * fields, and Company is the Companies table row. Currency builds a code-to-symbol lookup from
 * every culture the platform reports. ListEntry is the shared base for entries in ListManager's
 * sorted list, and its CompareTo fixes their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Locations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeltaRo;
using SQLite;


namespace SubTotal
{
    public class Client
    {
        public override string ToString() => Name;
        public static Client FromInvoice(Invoice invoice)
        {
            return new Client
            {
                Name = invoice.BuyerName,
                Address = invoice.BuyerAddress
            };
        }
        public string Name { get; set; }
        public string Address { get; set; }
    }

    [Table("Companies")]
    [PreserveAttribute(AllMembers = true)]
    public class Company : ObservableBase
    {
        /// <summary>
        /// AutoIncrement lets the database assign IDs, while ApplyNewDatabase copies companies with
        /// their existing IDs.
        /// </summary>
        [PrimaryKey, NotNull, AutoIncrement]
        public int ID { get; set; }
        [NotNull] public string Name { get; set; } = "";
        [NotNull] public string Address { get; set; } = "";
        [NotNull] public string ContactInfo { get; set; } = "";
        [NotNull] public string PaymentInfo { get; set; } = "";
        /// <summary>
        /// Colour as an ARGB hex string.
        /// </summary>
        [NotNull] public string Color { get; set; } = "#FF5875F7";
        public byte[] Logo { get; set; }
        public bool HasLogo => Logo != null;
    }

    public class Currency
    {
        public override string ToString() => Name;

        public string Name { get; set; }
        public string Symbol { get; set; }

        // Fix C# shortcomings
        public static Dictionary<string, string> Currencies = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures)
            .Where(x => x.LCID != System.Globalization.CultureInfo.InvariantCulture.LCID && !x.IsNeutralCulture)
            .Select(x => new { ISOCurrencySymbol = new System.Globalization.RegionInfo(x.Name).ISOCurrencySymbol, CurrencySymbol = x.NumberFormat.CurrencySymbol })
            .DistinctBy(x => x.ISOCurrencySymbol)
            .ToDictionary(x => x.ISOCurrencySymbol, y => y.CurrencySymbol);

        /// <summary>
        /// The list of currencies, sorted by ISO code.
        /// </summary>
        public static List<Currency> All = Currencies.Select(x => new Currency { Name = x.Key.ToString(), Symbol = x.Value }).OrderBy(x => x.Name).ToList();
    }

    public class ListEntry : ObservableBase, IComparable<ListEntry>
    {
        /// <summary>
        /// Within one group (or with grouping off, where both are null), invoices sort newest date
        /// first, then by descending invoice number. A group header sorts directly above its own
        /// invoices. Entries from different groups compare by group key, depending on
        /// Settings.ListGrouping: client name ascending, state value ascending, or, in the default
        /// case, group date newest first. For example, a group dated the 3rd sorts after one dated
        /// the 5th, because the tick difference is positive and 1 is returned.
        /// </summary>
        public int CompareTo(ListEntry other)
        {
            // Both are invoices
            if (this is Invoice thisInvoice && other is Invoice otherInvoice)
            {
                if (thisInvoice.Grouping != otherInvoice.Grouping) return thisInvoice.Grouping.CompareTo(otherInvoice.Grouping);
                if (thisInvoice.InvoiceDate < otherInvoice.InvoiceDate) return 1;
                if (thisInvoice.InvoiceDate > otherInvoice.InvoiceDate) return -1;
                return otherInvoice.InvoiceNo.CompareTo(thisInvoice.InvoiceNo);
            }
            // Otherwise sort group always above
            if ((this as Invoice)?.Grouping == other) return 1;
            if ((other as Invoice)?.Grouping == this) return -1;

            var thisGrouping = this as GroupingItem ?? (this as Invoice).Grouping;
            var otherGrouping = other as GroupingItem ?? (other as Invoice).Grouping;
            switch (Settings.ListGrouping)
            {
                case ListGrouping.ByClient: return thisGrouping.GroupingClient.CompareTo(otherGrouping.GroupingClient);
                case ListGrouping.ByInvoiceStatus: return thisGrouping.GroupingState.Value - otherGrouping.GroupingState.Value;
                default:
                    var sign = (otherGrouping.GroupingDate.Value - thisGrouping.GroupingDate.Value).Ticks;
                    if (sign == 0) return 0;
                    return sign > 0 ? 1 : -1;
            }
        }
    }
}
