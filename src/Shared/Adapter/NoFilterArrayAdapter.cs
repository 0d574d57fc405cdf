/*
 * Gives an ArrayAdapter whose filter returns the full item list for any constraint and publishes
 * nothing. Typing in a view that filters through this adapter never narrows or changes the items
 * shown.
 */
using Android.Content;
using Android.Widget;
using System.Collections.Generic;

namespace MeltaRo
{
    public class NoFilterArrayAdapter<T> : ArrayAdapter<T>
    {
        Filter filter;
        public override Filter Filter { get { return filter; } }

        public NoFilterArrayAdapter(Context context, int textViewResourceId, IList<T> items) : base(context, textViewResourceId, items)
        {
            this.filter = new NoFilter(items);
        }

        private class NoFilter : Filter
        {
            IList<T> items;
            public NoFilter(IList<T> items)
            {
                this.items = items;
            }

            /// <summary>
            /// Count is always the full list size. Values is set only if the list is itself a Java
            /// object, and is null otherwise.
            /// </summary>
            protected override FilterResults PerformFiltering(Java.Lang.ICharSequence arg0)
            {
                return new FilterResults
                {
                    Values = items as Java.Lang.Object,
                    Count = items.Count,
                };
            }

            /// <summary>
            /// Left empty, so the adapter's data is never replaced and no change is announced after
            /// filtering.
            /// </summary>
            protected override void PublishResults(Java.Lang.ICharSequence arg0, FilterResults arg1)
            {
            }
        }
    }
}
