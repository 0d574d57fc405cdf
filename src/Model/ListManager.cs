/*
 * Maintains the single sorted collection the invoice list shows, built from
 * DatabaseHelper.AllInvoices. In flat mode it holds invoices; when grouped it holds GroupingItem
 * headers plus the invoices of expanded groups. DatabaseHelper calls Add, Remove and Rearrange
 * after each write so the collection matches the data without a full reload. Filtering by search
 * term and invoice state shows or hides entries in place, and ApplyFilters does nothing unless a
 * filter is active or it is forced.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using MeltaRo;

namespace SubTotal
{
    public static class ListManager
    {
        public static SortedObservableCollection<ListEntry> List { get; } = new SortedObservableCollection<ListEntry>();

        /// <summary>
        /// null means no text search. EnableFilter sets an empty string, which makes FilterActive
        /// true while every invoice still matches.
        /// </summary>
        public static string SearchTerm;
        public static InvoiceState? StateFilter { get; set; }
        public static bool FilterActive => SearchTerm != null || StateFilter.HasValue;
        /// <summary>
        /// null while grouping is off. Otherwise every group, including collapsed ones and groups
        /// hidden by the filter.
        /// </summary>
        public static List<GroupingItem> AllGroupings { get; private set; }

        public static void ReloadList()
        {
            List.Clear();

            var grouping = Settings.ListGrouping;
            // Each invoice's Grouping is cleared in flat mode so that ListEntry.CompareTo sorts it
            // by date alone.
            if (grouping == ListGrouping.NoGrouping)
            {
                AllGroupings = null;
                DatabaseHelper.AllInvoices.ForEach(x => x.Grouping = null);
                List.AddRange(DatabaseHelper.AllInvoices);
            }
            else
            {
                List<GroupingItem> groupings = DatabaseHelper.AllInvoices.GroupBy(x => x.GetGroupingValue(grouping)).Select(x =>
                {
                    var invoices = x.ToList();
                    var groupingItem = new GroupingItem(x.Key, invoices);
                    foreach (var i in invoices)
                    {
                        i.Grouping = groupingItem;
                    }
                    return groupingItem;
                }).ToList();
                AllGroupings = groupings;

                // Only group headers are added here. Child invoices enter the list through
                // ApplyFilters when a filter is active, or through ToggleGrouping.
                List.AddRange(groupings);
            }
            ApplyFilters();
        }

        public static void AddInvoice(Invoice invoice)
        {
            var grouping = Settings.ListGrouping;
            if (Settings.ListGrouping == ListGrouping.NoGrouping)
            {
                List.Add(invoice);
            }
            else
            {
                // A matching group is created and registered when none exists. The invoice is
                // shown only if its group is not collapsed, and ApplyFilters may still hide it.
                GroupingItem grouped = AllGroupings.Find(x => x.IsSameGrouping(invoice, grouping));
                if (grouped == null)
                {
                    grouped = new GroupingItem(invoice.GetGroupingValue(grouping), new List<Invoice>());
                    List.Add(grouped);
                    AllGroupings.Add(grouped);
                }
                invoice.Grouping = grouped;
                if (!grouped.IsCollapsed)
                {
                    List.Add(invoice);
                }
                grouped.AddChildInvoice(invoice);
            }
            ApplyFilters();
        }

        public static void RemoveInvoice(Invoice invoice)
        {
            List.Remove(invoice);
            if (Settings.ListGrouping != ListGrouping.NoGrouping)
            {
                // A group whose last invoice is removed is dropped from both the list and
                // AllGroupings.
                invoice.Grouping.RemoveChildInvoice(invoice);
                if (invoice.Grouping.ChildInvoices.Count == 0)
                {
                    List.Remove(invoice.Grouping);
                    AllGroupings.Remove(invoice.Grouping);
                }
                ApplyFilters();
            }
        }

        public static void ToggleGrouping(GroupingItem grp)
        {
            grp.IsCollapsed = !grp.IsCollapsed;
            if (grp.IsCollapsed)
            {
                // Collapsing removes every child. Expanding adds back only the children that pass
                // the current filter.
                List.RemoveRange(grp.ChildInvoices);
            }
            else
            {
                var invoices = grp.ChildInvoices;
                if (FilterActive)
                {
                    invoices = invoices.Where(x => AppliesFilter(x)).ToList();
                }
                List.AddRange(invoices);
            }
            grp.RaisePropertyChanged(nameof(GroupingItem.IsCollapsed));
            grp.RaisePropertyChanged(nameof(GroupingItem.IsExpanded));
        }

        public static void RearrangeInvoice(Invoice invoice)
        {
            var grouping = Settings.ListGrouping;
            // When a filter is active or the invoice's group key has changed, a full remove and
            // add re-checks filter and group. Otherwise a visible invoice is only re-sorted in
            // place.
            if (FilterActive || (grouping != ListGrouping.NoGrouping && AllGroupings.Find(x => x.IsSameGrouping(invoice, grouping)) != invoice.Grouping))
            {
                RemoveInvoice(invoice);
                AddInvoice(invoice);
                return;
            }
            else if (grouping == ListGrouping.NoGrouping || invoice.Grouping.IsExpanded)
            {
                List.RearrangeItem(invoice);
            }
        }

        /// <summary>
        /// force re-runs the pass with no filter; AppliesFilter then returns true, so every invoice
        /// is added back, except those in collapsed groups.
        /// </summary>
        public static void ApplyFilters(bool force = false)
        {
            if (!force && !FilterActive) return;
            if (Settings.ListGrouping == ListGrouping.NoGrouping)
            {
                foreach (var invoice in DatabaseHelper.AllInvoices)
                {
                    if (AppliesFilter(invoice))
                    {
                        if (!List.Contains(invoice))
                        {
                            List.Add(invoice);
                        }
                    }
                    else List.Remove(invoice);
                }
            }
            else
            {
                foreach (var grouping in AllGroupings)
                {
                    int numFilteredChildren = 0;
                    foreach (var invoice in grouping.ChildInvoices)
                    {
                        if (AppliesFilter(invoice))
                        {
                            if (grouping.IsExpanded && !List.Contains(invoice))
                            {
                                List.Add(invoice);
                            }
                            numFilteredChildren++;
                        }
                        else List.Remove(invoice);
                    }

                    // Groups left with no matching children are hidden, and they come back when a
                    // later pass finds matches.
                    if (numFilteredChildren == 0)
                    {
                        List.Remove(grouping);
                    }
                    else if (!List.Contains(grouping))
                    {
                        List.Add(grouping);
                    }
                    grouping.RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Both conditions must hold: the state filter, if set, equals ResolvedState, and the
        /// search term, if set, occurs case-insensitively in the buyer name or in any item name.
        /// </summary>
        public static bool AppliesFilter(Invoice invoice)
        {
            if (!FilterActive) return true;

            if (     (!StateFilter.HasValue || StateFilter == invoice.ResolvedState)
                && (SearchTerm == null || invoice.BuyerName.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase) || invoice.Items.Any(x => x.Name.Contains(SearchTerm, StringComparison.OrdinalIgnoreCase))))
            {
                return true;
            }
            return false;
        }
        public static void EnableFilter()
        {
            SearchTerm = string.Empty;
            StateFilter = null;
        }
        public static void DisableFilter()
        {
            SearchTerm = null;
            StateFilter = null;
        }
    }
}
