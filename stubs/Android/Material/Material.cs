// Stand-in for Google.Android.Material (dialog builder, text fields, app bar, snackbar, buttons, cards, slider): called members only; no rendering.
using System;
using global::Android.Content;
using global::Android.Content.Res;
using global::Android.Graphics.Drawables;
using global::Android.Util;
using global::Android.Views;
using global::Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.CardView.Widget;
using StandIn;

namespace Google.Android.Material.Dialog
{
    public class MaterialAlertDialogBuilder : AndroidX.AppCompat.App.AlertDialog.Builder
    {
        public MaterialAlertDialogBuilder(Context context) : base(context) { }

        public MaterialAlertDialogBuilder SetBackgroundInsetTop(int backgroundInsetTop) => this;
        public MaterialAlertDialogBuilder SetBackgroundInsetBottom(int backgroundInsetBottom) => this;
    }
}

namespace Google.Android.Material.TextField
{
    [global::Android.Runtime.Register("com.google.android.material.textfield.TextInputLayout")]
    public class TextInputLayout : LinearLayout
    {
        readonly FrameLayout inputFrame;

        public TextInputLayout(Context context) : this(context, null) { }

        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Orientation = Orientation.Vertical;
            base.AddView(inputFrame = new FrameLayout(context), -1);
        }

        public string Hint { get; set; }
        public string Error { get; set; }
        public bool EndIconVisible { get; set; } = true;

        public void SetStartIconTintList(ColorStateList startIconTintList) { }

        // Like the real layout: the edit text goes into the input frame, whose parent is this layout.
        public override void AddView(global::Android.Views.View child, int index)
        {
            if (child is EditText)
            {
                inputFrame.AddView(child);
            }
            else
            {
                base.AddView(child, index);
            }
        }

        internal override void Inflated(Attrs a)
        {
            base.Inflated(a);
            Hint = a.Text("hint");
        }

        internal override void Describe(Screen s)
        {
            if (Visibility != ViewStates.Visible)
            {
                return;
            }
            var head = Label(Hint != null ? "(" + Hint + ")" : null);
            void Body()
            {
                DescribeChildren(s);
                s.Line(string.IsNullOrEmpty(Error) ? null : "error: " + Error);
            }
            s.Line(head);
            if (head == null)
            {
                Body();
            }
            else
            {
                s.Nested(Body);
            }
        }
    }

    [global::Android.Runtime.Register("com.google.android.material.textfield.TextInputEditText")]
    public class TextInputEditText : EditText
    {
        public TextInputEditText(Context context) : base(context) { }
        public TextInputEditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Google.Android.Material.AppBar
{
    [global::Android.Runtime.Register("com.google.android.material.appbar.AppBarLayout")]
    public class AppBarLayout : LinearLayout
    {
        public AppBarLayout(Context context) : base(context) { }
        public AppBarLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    [global::Android.Runtime.Register("com.google.android.material.appbar.MaterialToolbar")]
    public class MaterialToolbar : Toolbar
    {
        public MaterialToolbar(Context context) : base(context) { }
        public MaterialToolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Google.Android.Material.Snackbar
{
    // Shown once under the next screen as "snackbar: <text> [<action>]" (the device's notice line).
    public class Snackbar : Java.Lang.Object
    {
        public const int LengthIndefinite = -2, LengthShort = -1, LengthLong = 0;
        readonly string text;
        string action;

        Snackbar(string text)
        {
            this.text = text;
        }

        public static Snackbar Make(global::Android.Views.View view, string text, int duration) => new Snackbar(text);
        public static Snackbar Make(global::Android.Views.View view, int resId, int duration) => new Snackbar(view.Context.GetString(resId));

        public Snackbar SetAction(string text, Action<global::Android.Views.View> listener)
        {
            action = text;
            return this;
        }

        public void Show() => Device.Current.Notice("snackbar: " + text + (action != null ? " [" + action + "]" : ""));
    }
}

namespace Google.Android.Material.Button
{
    [global::Android.Runtime.Register("com.google.android.material.button.MaterialButton")]
    public class MaterialButton : AppCompatButton
    {
        public MaterialButton(Context context) : base(context) { }
        public MaterialButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public Drawable Icon { get; set; }
        public ColorStateList IconTint { get; set; }

        public void SetIconResource(int iconResourceId) => Icon = iconResourceId == 0 ? null : Context.Resources.GetDrawable(iconResourceId, Context.Theme);
        public void SetIconTintResource(int iconTintResourceId) => IconTint = Context.Resources.GetColorStateList(iconTintResourceId, Context.Theme);
        internal override string DescribeSelf() => Icon is BitmapDrawable b && b.Bitmap != null && b.resource == 0 ? Label("[button] [image " + b.Bitmap.Width + "x" + b.Bitmap.Height + "] " + Screen.Q(Text)) : base.DescribeSelf();
    }
}

namespace Google.Android.Material.FloatingActionButton
{
    [global::Android.Runtime.Register("com.google.android.material.floatingactionbutton.FloatingActionButton")]
    public class FloatingActionButton : ImageButton
    {
        public FloatingActionButton(Context context) : base(context) { }
        public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    [global::Android.Runtime.Register("com.google.android.material.floatingactionbutton.ExtendedFloatingActionButton")]
    public class ExtendedFloatingActionButton : Button.MaterialButton
    {
        public ExtendedFloatingActionButton(Context context) : base(context) { }
        public ExtendedFloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Google.Android.Material.Card
{
    [global::Android.Runtime.Register("com.google.android.material.card.MaterialCardView")]
    public class MaterialCardView : CardView
    {
        public MaterialCardView(Context context) : base(context) { }
        public MaterialCardView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Google.Android.Material.Slider
{
    public interface IBaseOnChangeListener : global::Android.Runtime.IJavaObject { }

    [global::Android.Runtime.Register("com.google.android.material.slider.Slider")]
    public class Slider : global::Android.Views.View
    {
        public Slider(Context context) : base(context) { }
        public Slider(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Google.Android.Material.Internal
{
    public static class ViewUtils { }
}
