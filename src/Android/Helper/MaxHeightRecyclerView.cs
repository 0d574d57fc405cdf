/*
 * A RecyclerView whose height is capped at MAX_HEIGHT dp. It is registered under a Java name so
 * that layouts can inflate it.
 */
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace MeltaRo {
    [Register("meltaro.MaxHeightRecyclerView")]
	public class MaxHeightRecyclerView : RecyclerView {
        public int MAX_HEIGHT { get; set; } = 228;
        
        public MaxHeightRecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) {
        }

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) {
            // Replaces the parent's height spec with AT_MOST of MAX_HEIGHT dp in pixels. For
            // example, 228 dp at density 2.0 allows at most 456 px, so the list can be shorter but
            // never taller, whatever the parent asked for.
            heightMeasureSpec = View.MeasureSpec.MakeMeasureSpec((int)(MAX_HEIGHT * Resources.DisplayMetrics.Density), MeasureSpecMode.AtMost);
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }
	}
}
