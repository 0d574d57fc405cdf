/*
 * Models one stored invoice line whose totals come from quantity, unit price and tax percent, and
 * which notifies its owning invoice on change.
 */
using System;
using System.Linq;
using MeltaRo;
using SQLite;

namespace SubTotal
{
	[Preserve (AllMembers = true)]
	[Table("InvoiceItems")]
	public class InvoiceItem : ObservableBase, IComparable<InvoiceItem>
	{
		public void NotifyChanged(string name = "")
		{
			RaisePropertyChanged(name);
			Invoice.RaisePropertyChanged("");
		}

		/// <summary>
		/// Orders items by their position in the invoice.
		/// </summary>
		public int CompareTo(InvoiceItem other) => OrderIndex - other.OrderIndex;

		public static InvoiceItem CreateNew(Invoice invoice)
		{
			// Price and tax rate default from the last item of this invoice, else from the last
			// stored invoice for the same buyer, else from the last stored invoice. An invoice
			// without items passes to the next choice.
			var prevItem =
				// same invoice
				invoice.Items.LastOrDefault() ??

				// invoice with same recipient
				DatabaseHelper.AllInvoices.Where(x => x.BuyerName == invoice.BuyerName).LastOrDefault()?.Items?.LastOrDefault() ??

				// any invoice
				DatabaseHelper.AllInvoices.LastOrDefault()?.Items?.LastOrDefault();

			return new InvoiceItem
			{
				Invoice		= invoice,
				InvoiceId	= invoice.InvoiceId,
				OrderIndex	= invoice.Items.Count,
				UnitPrice	= prevItem?.UnitPrice ?? 0,
				TaxPercent	= prevItem?.TaxPercent ?? 0,
			};
		}

		[PrimaryKey, NotNull, AutoIncrement]
		public int InvoiceItemId { get; set; }

		[NotNull]
		public int InvoiceId { get; set; }

		[NotNull]
		public int OrderIndex { get; set; }

		[NotNull]
		public string Name { get; set; } = string.Empty;

		[NotNull]
		public decimal Quantity { get; set; } = 1;

		[NotNull]
		public decimal UnitPrice { get; set; }

		[NotNull]
		public decimal TaxPercent { get; set; }

		internal Invoice Invoice { get; set; }

		public InvoiceItem CreateDuplicate(Invoice newInvoice)
		{
			// CreateNew sets the owner and id; the assignments below overwrite its defaults,
			// keeping the original position.
			var duplicate = CreateNew(newInvoice);

			duplicate.Name = Name;
			duplicate.OrderIndex = OrderIndex;
			duplicate.UnitPrice = UnitPrice;
			duplicate.Quantity = Quantity;
			duplicate.TaxPercent = TaxPercent;

			return duplicate;
		}

		public bool ExistsInDatabase => InvoiceItemId != 0;

		public decimal NetTotal => UnitPrice * Quantity;
		public decimal GrandTotal => NetTotal + Tax;
		
		/// <summary>
		/// UnitPrice 10, Quantity 3 and TaxPercent 19 give NetTotal 30, Tax 5.70 and GrandTotal
		/// 35.70.
		/// </summary>
		public decimal		Tax			=> 0.01M * TaxPercent * NetTotal;
		public string		TotalString	=> Helper.FormatPrice(NetTotal, Invoice.Currency);
	}
}
