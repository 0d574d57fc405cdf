/*
 * A Material progress dialog fragment that shows a spinner beside a message and cannot be
 * cancelled. The title, icon and message live in the fragment's Arguments bundle, so
 * OnCreateDialog can rebuild the dialog from them when it is created again. The Icon and Message
 * setters update both the bundle and any dialog that is already showing.
 */
using static Android.Util.ComplexUnitType;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Google.Android.Material.Dialog;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;

namespace MeltaRo {
    public class MyProgressDialog : AndroidX.Fragment.App.DialogFragment {
        /// <summary>
        /// A title of -1 means no title. The bundle starts with only the title, and the setters add
        /// the icon and message later.
        /// </summary>
        public static MyProgressDialog New(int title = -1) {
            var args = new Bundle(1);
            args.PutInt("title", title);
            return new MyProgressDialog { Arguments = args };
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState) {
            var title = Arguments.GetInt("title", -1);
            var icon = Arguments.GetInt("icon", -1);
            // This is 20 dp in pixels, used as the padding and, divided by 5, as the text's left
            // margin.
            var margin = (int)TypedValue.ApplyDimension(Dip, 20, Resources.DisplayMetrics);
            var root = new LinearLayout(Context) { Orientation = Orientation.Horizontal, LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) };
            root.SetPadding(margin, margin, margin, margin);

            // Weights 1 and 4 split the row, giving the spinner one fifth of the width and the
            // text four fifths.
            root.AddView(new ProgressBar(Context) { LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.WrapContent, 1) });
            // The text view gets the platform Text2 id so Message can find it again inside the
            // created dialog.
            root.AddView(new TextView(Context) { Id = Android.Resource.Id.Text2, Text = Arguments.GetString("message", string.Empty), Gravity = GravityFlags.Left | GravityFlags.CenterVertical, LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent, 4) { LeftMargin = margin/5 }});
            // Cancelable is set on the fragment, so the back button and taps outside do not
            // dismiss it.
            Cancelable = false;
            var progressDialog = new MaterialAlertDialogBuilder(Activity).SetView(root).Create();
            if (title != -1)
                progressDialog.SetTitle(title);
            if (icon != -1)
                progressDialog.SetIcon(icon);
            return progressDialog;
        }

        public int Icon {
            set {
                // This writes into Arguments directly, so it relies on an instance made through
                // New, whose bundle already exists.
                Arguments.PutInt("icon", value);
                (Dialog as AndroidX.AppCompat.App.AlertDialog)?.SetIcon(value);
            }
        }

        public string Message {
            // Reads the live text view and falls back to "..." before the dialog exists.
            get { return Dialog?.FindViewById<TextView>(Android.Resource.Id.Text2)?.Text ?? "..."; }
            set {
                Arguments.PutString("message", value);
                var textView = (Dialog as AndroidX.AppCompat.App.AlertDialog)?.FindViewById<TextView>(Android.Resource.Id.Text2);
                if (textView != null)
                    textView.Text = value;
            }
        }
    }
}
