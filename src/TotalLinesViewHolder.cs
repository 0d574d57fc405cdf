/*
 * Binds one invoice total line to a list row. It sets the title and value text, and makes both
 * bold or normal together from the line's IsBold flag.
 */
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;

namespace SubTotal
{
    public class TotalLinesViewHolder : RecyclerView.ViewHolder
    {
        private TextView title;
        private TextView value;

        public TotalLinesViewHolder(View itemView) : base(itemView)
        {
            this.title = itemView.FindViewById<TextView>(Resource.Id.title);
            this.value = itemView.FindViewById<TextView>(Resource.Id.value);
        }

        public void UpdateValues(InvoiceTotalLine totalLine)
        {
            this.title.Text = totalLine.Title;
            this.value.Text = totalLine.Value;

            // Both fonts are set on every bind, so a reused row never keeps bold from a previous
            // line.
            this.value.Typeface = this.title.Typeface = totalLine.IsBold ? Typeface.DefaultBold : Typeface.Default;
        }
    }
}
