/*
 * Groups invoices under one key (a client name, a period start date or a resolved state) and
 * derives header text and per-currency totals from that key and the child list. Adding or removing
 * a child raises a change for all properties, so bound header values refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MeltaRo;
using SQLite;

using Xamarin.Essentials;

namespace SubTotal
{
	public class GroupingItem : ListEntry
	{
		public bool IsCollapsed { get; set; } = true;

		/// <summary>
		/// The caller's list is stored itself. The key's runtime type picks which grouping field is
		/// set, and any other type sets none.
		/// </summary>
		public GroupingItem(object grouping, List<Invoice> invoices)
		{
			ChildInvoices = invoices;

			if (grouping is string client)
				GroupingClient = client;
			else if (grouping is DateTime date)
				GroupingDate = date;
			else if (grouping is InvoiceState state)
				GroupingState = state;
		}

		public List<Invoice> ChildInvoices { get; }
		
		internal DateTime? GroupingDate { get; set; }

		internal string GroupingClient { get; set; }

		internal InvoiceState? GroupingState { get; set; }

		public List<Invoice> FilteredChildInvoices
		{
			get
			{
				if (!ListManager.FilterActive)
					return ChildInvoices;

				return ChildInvoices.Where(ListManager.AppliesFilter).ToList();
			}
		}

		public bool IsExpanded => !IsCollapsed;

		public string GroupingText
		{
			get
			{
				if (GroupingClient != null)
					return GroupingClient;

				else if (GroupingDate is DateTime date)
				{
					// A week group shows its start date through six days later.
					return Settings.ListGrouping switch
					{
						ListGrouping.ByWeek		=> $"{Tools.ToShortDateStringFixed(date)} - {Tools.ToShortDateStringFixed(date.AddDays(6))}",
						ListGrouping.ByMonth	=> $"{Tools.CurrentCulture.DateTimeFormat.GetMonthName(date.Month)} {date.Year}",
						ListGrouping.ByYear		=> $"{date.Year}",
						_						=> "",
					};
				}

				else if (GroupingState is InvoiceState state)
					return App.GetString("InvoiceState_" + GroupingState);

				else
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Sums grand totals per currency, one line each. With no children, DefaultIfEmpty yields
		/// one null, Aggregate returns it, and ?? turns it into an empty string.
		/// </summary>
		public string GrandTotalString => ChildInvoices
			.GroupBy(x => x.Currency)
			.Select(x => Helper.FormatPrice(x.Sum(c => c.GrandTotal), x.Key))
			.DefaultIfEmpty()
			.Aggregate((x, y) => x + "\n" + y) ?? "";

		public void AddChildInvoice(Invoice invoice)
		{
			ChildInvoices.Add(invoice);
			RaisePropertyChanged("");
		}

		public bool IsSameGrouping(Invoice invoice, ListGrouping grouping)
		{
			var invoiceValue = invoice.GetGroupingValue(grouping);

			// Only the field matching the grouping is compared, and every date grouping uses
			// GroupingDate. A value of the wrong type converts to null.
			return grouping switch
			{
				ListGrouping.ByClient			=> GroupingClient == invoiceValue as string,
				ListGrouping.ByInvoiceStatus	=> GroupingState == invoiceValue as InvoiceState?,
				_								=> GroupingDate == invoiceValue as DateTime?
			};
		}

		public void RemoveChildInvoice(Invoice invoice)
		{
			ChildInvoices.Remove(invoice);
			RaisePropertyChanged("");
		}
	}
}
