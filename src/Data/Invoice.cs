/*
 * Models a stored invoice with its line items and derives net, tax and grand totals, summary rows,
 * a display state and colour, and which PDF columns to show. New invoices copy currency and
 * payment terms from an existing invoice. SetClient can copy a due period and currency from an
 * earlier invoice for the same buyer. MarkAs persists state changes, and NotifyChanged also
 * refreshes the owning group so its totals follow edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeltaRo;
using SQLite;
using Xamarin.Essentials;

namespace SubTotal
{
	[Preserve (AllMembers = true)]
	[Table("Invoices")]
	public class Invoice : ListEntry
	{
		public const int MAX_ROWS = 60;

		public void NotifyChanged(string name = "")
		{
			RaisePropertyChanged(name);
			// Grouping may be unset, in which case the call is skipped.
			Grouping?.RaisePropertyChanged("");
		}

		public static Invoice CreateNew()
		{
			// Takes the first invoice after sorting stored invoices by their default ordering.
			// With none stored, currency comes from the current region and payment terms are
			// empty.
			var previousInvoice = DatabaseHelper.AllInvoices.OrderBy(x => x).FirstOrDefault();

			return new Invoice
			{
				CompanyId	= App.MyCompany.ID,
				Currency	= previousInvoice?.Currency ?? Helper.CurrentRegion.ISOCurrencySymbol,
				InvoiceDate	= DateTime.Today,
				InvoiceNo	= Helper.GetUniqueInvoiceNo(),
				PaymentTerms= previousInvoice?.PaymentTerms ?? "",
			};
		}

		[PrimaryKey, NotNull, AutoIncrement]
		public int InvoiceId { get; set; }

		[NotNull]
		public string InvoiceNo { get; set; }

		[NotNull]
		public int CompanyId { get; set; }

		[NotNull]
		public DateTime InvoiceDate { get; set; }

		public DateTime?	DueDate { get; set; }

		[NotNull]
		public string BuyerName { get; set; } = string.Empty;

		[NotNull]
		public string BuyerAddress { get; set; } = string.Empty;

		[NotNull]
		public string PaymentTerms { get; set; } = string.Empty;

		[NotNull]
		public string Currency { get; set; }

		[NotNull]
		public InvoiceState State { get; set; }

		internal GroupingItem Grouping { get; set; }

		internal List<InvoiceTotalLine> TotalLines => GetTotalLines();
		/// <summary>
		/// Adds a subtotal only when some item has a nonzero tax rate, then one tax row per nonzero
		/// rate in ascending order, then a bold grand total. Items at 0% and 19% give Subtotal, a
		/// 19% row and the total, while items all at 0% give only the total.
		/// </summary>
		public List<InvoiceTotalLine> GetTotalLines(bool usePdfLocalizedStrings = false)
		{
			var list = new List<InvoiceTotalLine>();

			var taxGroup = Items
				.GroupBy(x => x.TaxPercent)
				.Where(x => x.Key != 0)
				.OrderBy(x => x.Key);

			if (taxGroup.Any())
			{
				list.Add(new InvoiceTotalLine
				{
					Title = usePdfLocalizedStrings ? App.GetLocalizedString("_Subtotal") : App.GetString("_Subtotal"),
					Value = NetTotalString
				});
			}

			list.AddRange(taxGroup.Select(x => new InvoiceTotalLine
			{
				Title = $"{Settings.ColumnHeader_Tax} ({x.Key}%)",
				Value = Helper.FormatPrice(x.Sum(c => c.Tax), Currency)
			}));

			list.Add(new InvoiceTotalLine()
			{
				Title = usePdfLocalizedStrings ? App.GetLocalizedString("TotalSum") : App.GetString("TotalSum"),
				Value = GrandTotalString,
				IsBold = true
			});

			return list;
		}

		internal SortedObservableCollection<InvoiceItem> Items { get; set; } = new SortedObservableCollection<InvoiceItem>();

		/// <summary>
		/// CreateNew supplies a new number, today's date and the default state. Buyer fields,
		/// currency and the absolute due date are copied, and each item is duplicated with the copy
		/// as its owner.
		/// </summary>
		public Invoice CreateDuplicate()
		{
			var duplicate = CreateNew();

			duplicate.PaymentTerms = PaymentTerms;
			duplicate.BuyerName = BuyerName;
			duplicate.BuyerAddress = BuyerAddress;
			duplicate.Currency = Currency;
			duplicate.DueDate = DueDate;

			duplicate.Items.AddRange(Items.Select(x => x.CreateDuplicate(duplicate)));

			return duplicate;
		}

		public bool ExistsInDatabase => InvoiceId != 0;

		public string InvoiceNoString			=> App.GetString("Invoice") + " #" + InvoiceNo;

		/// <summary>
		/// Fills the {client}, {date_invoice}, {date_due} and {total} placeholders; a missing due
		/// date shows as ???.
		/// </summary>
		public string PaymentTermsFinal			=> PaymentTerms.Replace("{client}", BuyerName).Replace("{date_invoice}", InvoiceDateString).Replace("{date_due}", (DueDate.HasValue ? Tools.ToShortDateStringFixed(DueDate.Value) : null) ?? "???").Replace("{total}", GrandTotalString);

		public string FileName => Tools.CleanFileName(InvoiceNoString) + ".pdf";

		public decimal NetTotal => Items.Sum(x => x.NetTotal);
		public decimal GrandTotal => Items.Sum(x => x.GrandTotal);
		public decimal TaxTotal => Items.Sum(x => x.Tax);
		
		public string NetTotalString		=> Helper.FormatPrice(NetTotal, Currency);
		public string GrandTotalString		=> Helper.FormatPrice(GrandTotal, Currency);
		public string InvoiceDateString		=> Tools.ToShortDateStringFixed(InvoiceDate);
		public string DueDateString			=> Tools.ToShortDateStringFixed(DueDate.Value);

		/// <summary>
		/// A null DueDate makes the lifted comparison false, so such an invoice is never due.
		/// </summary>
		public bool IsDue => DueDate <= DateTime.Today;
		/// <summary>
		/// Due is never stored; a Sent invoice whose due date has arrived reports Due instead.
		/// </summary>
		public InvoiceState ResolvedState
		{
			get
			{
				if (State == InvoiceState.Sent && IsDue)
					return InvoiceState.Due;

				return State;
			}
		}

		public Color StatusColor
		{
			get
			{
				var hex = ResolvedState switch
				{
					InvoiceState.Draft			=> "#8E8E93",
					InvoiceState.Due			=> "#FF9500",
					InvoiceState.Sent			=> "#5856D6",
					InvoiceState.Paid			=> "#34C759",
					InvoiceState.Uncollectible	=> "#FF3B30",
					_							=> throw new NotImplementedException()
				};

				return ColorConverters.FromHex(hex);
			}
		}

		public string StatusText => App.GetString("InvoiceState_" + ResolvedState);

		public void SetCurrency(string currency)
		{
			Currency = currency;
			RaisePropertyChanged("");

			foreach (var item in Items)
				item.RaisePropertyChanged("");
		}

		/// <summary>
		/// Marking as Paid runs the review prompt check before the invoice is saved.
		/// </summary>
		public void MarkAs(InvoiceState newState)
		{
			State = newState;

			if (newState == InvoiceState.Paid)
				Helper.CheckReviewPrompt();

			DatabaseHelper.AddUpdateInvoice(this);
		}

		/// <summary>
		/// Allowed transitions are Draft to Sent or Paid, Sent to Paid or Uncollectible, and Paid
		/// or Uncollectible back to Draft.
		/// </summary>
		public List<InvoiceState> GetAvailableMarkAsStates()
		{
			var list = new List<InvoiceState>();

			if (State == InvoiceState.Draft)
				list.Add(InvoiceState.Sent);

			if (State == InvoiceState.Draft || State == InvoiceState.Sent)
				list.Add(InvoiceState.Paid);

			if (State == InvoiceState.Sent)
				list.Add(InvoiceState.Uncollectible);

			if (State == InvoiceState.Uncollectible || State == InvoiceState.Paid)
				list.Add(InvoiceState.Draft);

			return list;
		}

		/// <summary>
		/// Under OptionalOrMultiple, line numbers show only with more than one item, quantity only
		/// if some quantity differs from 1, and tax only if some item has tax.
		/// </summary>
		public bool ShowLineNo => Settings.PdfShown_LineItemNo == (int)ItemAvailability.Always || Settings.PdfShown_LineItemNo == (int)ItemAvailability.OptionalOrMultiple && Items.Count > 1;
		public bool ShowDescription => Settings.PdfShown_Description == (int)ItemAvailability.Always;
		public bool ShowQuantity => Settings.PdfShown_Quantity == (int)ItemAvailability.Always || Settings.PdfShown_Quantity == (int)ItemAvailability.OptionalOrMultiple && Items.Any(x => x.Quantity != 1);
		public bool ShowUnitPrice => Settings.PdfShown_UnitPrice == (int)ItemAvailability.Always;
		public bool ShowTax => Settings.PdfShown_Tax == (int)ItemAvailability.Always || Settings.PdfShown_Tax == (int)ItemAvailability.OptionalOrMultiple && Items.Any(x => x.Tax != 0);
		public bool ShowLineTotal => Settings.PdfShown_LineTotal == (int)ItemAvailability.Always;

		/// <summary>
		/// Date groupings map the invoice date to the start of its week, month or year, so all
		/// invoices in one period share a key.
		/// </summary>
		public object GetGroupingValue(ListGrouping grouping)
		{
			return grouping switch
			{
				ListGrouping.ByWeek			=> Helper.StartOfWeek(InvoiceDate),
				ListGrouping.ByMonth		=> Tools.StartOfMonth(InvoiceDate),
				ListGrouping.ByYear			=> Tools.StartOfYear(InvoiceDate),
				ListGrouping.ByClient		=> BuyerName,
				ListGrouping.ByInvoiceStatus=> ResolvedState,
				_							=> throw new NotImplementedException()
			};
		}

		/// <summary>
		/// For an unstored invoice, the first stored invoice with the same buyer name supplies the
		/// due period and currency, and the method then returns true.
		/// </summary>
		public bool SetClient(Client client)
		{
			BuyerName = client.Name;
			BuyerAddress = client.Address;

			// we automatically set due date and currency for a new invoice
			if (!ExistsInDatabase && DatabaseHelper.AllInvoices.Find(x => x.BuyerName == client.Name) is Invoice invoiceToCopyFrom)
			{
				// An earlier invoice due 14 days after its date gives this one a due date 14 days
				// after its own; no earlier due date leaves DueDate null.
				var periodLength = invoiceToCopyFrom.DueDate - invoiceToCopyFrom.InvoiceDate;

				DueDate = InvoiceDate + periodLength;
				Currency = invoiceToCopyFrom.Currency;

				return true;
			}

			return false;
		}
	}
}
