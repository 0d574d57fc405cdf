/*
 * Shows an invoice's total lines in a RecyclerView, one row per InvoiceTotalLine, with each row
 * filled in by TotalLinesViewHolder.UpdateValues.
 */
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.Button;
using MeltaRo;
using System.Collections.Generic;
using Android.Widget;
using Android.Views;
using Java.Lang;
using Xamarin.Essentials;
using Android.Graphics;
using static Android.Content.ClipData;
using Android.Content;

namespace SubTotal
{
    public class TotalLinesAdapter : BaseRecycleViewAdapter
    {
        Invoice invoice;
        List<InvoiceTotalLine> items;

        public TotalLinesAdapter(Invoice invoice)
        {
            this.invoice = invoice;
            items = invoice.TotalLines;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new TotalLinesViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.invoice_total_line_row, parent, false));
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder h, int position)
        {
            (h as TotalLinesViewHolder).UpdateValues(items[position]);
        }

        public void Reload()
        {
            // Re-reads TotalLines from the invoice, which may now return a different list, then
            // redraws every row. Without this call, the adapter keeps the list taken at
            // construction.
            items = invoice.TotalLines;
            NotifyDataSetChanged();
        }

        public override int ItemCount
        {
            get { return items.Count; }
        }
    }
}
