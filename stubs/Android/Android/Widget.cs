// Stand-in for Mono.Android (Android.Widget): called members only; no rendering, each view prints one screen line.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using StandIn;

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum ToastLength { Short = 0, Long = 1 }

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        public virtual string Text
        {
            get => text;
            set
            {
                var old = text;
                value ??= "";
                BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(old), 0, old.Length, value.Length));
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(value), 0, old.Length, value.Length));
                AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new Editable(value)));
            }
        }

        public void SetText(int resid) => Text = Context.GetString(resid);
        public void SetText(string text, BufferType type) => Text = text;
        public string Hint { get; set; }
        public string Error { get; set; }
        public Typeface Typeface { get; set; }
        public float TextSize { get; set; }
        public GravityFlags Gravity { get; set; }
        public InputTypes InputType { get; set; }
        public ImeAction ImeOptions { get; set; }
        public PaintFlags PaintFlags { get; set; }
        public virtual void SetTextColor(Color color) { }
        public void SetTextColor(ColorStateList colors) { }

        public event EventHandler<TextChangedEventArgs> TextChanged, BeforeTextChanged;
        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
        public event EventHandler<EditorActionEventArgs> EditorAction;

        internal bool RaiseEditorAction(ImeAction action)
        {
            if (EditorAction == null) return false;
            var e = new EditorActionEventArgs(false, action, null);
            EditorAction(this, e);
            return e.Handled;
        }

        internal override void Inflated(Attrs a)
        {
            base.Inflated(a);
            var t = a.Text("text");
            if (t != null) text = t;
            Hint = a.Text("hint");
        }

        internal override string ScreenText => string.IsNullOrEmpty(Text) ? base.ScreenText : Text;

        internal override string DescribeSelf() => string.IsNullOrEmpty(Text) && IdName == null && !HasClick ? null : Label((HasClick ? "[tap] " : "") + Screen.Q(Text));

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }

        public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { Focusable = true; }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { Focusable = true; }
        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Focusable = true; }

        public void SetSelection(int index) { }
        public void SetSelection(int start, int stop) { }

        // "type <id> <text>": focus, then the text as the keyboard would leave it; a trailing "\n" presses the keyboard's action key.
        internal override bool DoType(string text)
        {
            if (!Enabled) throw new CommandException((IdName ?? "field") + " is disabled");
            RequestFocus();
            bool enter = text.EndsWith("\\n");
            Error = null; // as Android: typing resets the error unless the change sets it again
            Text = (enter ? text.Substring(0, text.Length - 2) : text).Replace("\\n", "\n");
            if (enter) RaiseEditorAction(ImeOptions == ImeAction.Unspecified ? ImeAction.Done : ImeOptions);
            return true;
        }

        internal virtual string HintText => Hint;

        internal override string DescribeSelf() => Label("[edit] " + Screen.Q(Text) + (string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(HintText) ? " hint=" + Screen.Q(HintText) : "") + (Error != null ? " error=" + Screen.Q(Error) : ""));
    }

    public class AutoCompleteTextView : EditText
    {
        public AutoCompleteTextView(Context context) : base(context) { }
        public AutoCompleteTextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public AutoCompleteTextView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        public IListAdapter Adapter { get; set; }
        public void SetAdapter(IListAdapter adapter) => Adapter = adapter;
        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;
        public void SetText(string text, bool filter) => Text = text;

        bool Editable => InputType != InputTypes.Null;

        List<string> Choices()
        {
            if (Adapter == null) return new List<string>();
            if (Adapter is IFilterable f && f.Filter != null) f.Filter.Run(Text);
            return Enumerable.Range(0, Adapter.Count).Select(i => Adapter.GetItem(i)?.ToString()).ToList();
        }

        internal override bool DoPick(int index)
        {
            var choices = Choices();
            if (index < 0 || index >= choices.Count) return false;
            RequestFocus();
            SetText(choices[index], false);
            ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(null, this, index, index));
            return true;
        }

        internal override string DescribeSelf()
        {
            var c = Adapter == null ? new List<string>() : Enumerable.Range(0, Adapter.Count).Select(i => Adapter.GetItem(i)?.ToString()).ToList();
            var choices = c.Count == 0 ? "" : c.Count <= 8 ? " choices: " + string.Join(" | ", c.Select((x, i) => i + "=" + x)) : " (" + c.Count + " choices)";
            return Label((Editable ? "[edit] " : "[pick] ") + Screen.Q(Text) + (Error != null ? " error=" + Screen.Q(Error) : "") + choices);
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        internal override string DescribeSelf() => Label("[button] " + Screen.Q(Text));
    }

    public class CompoundButton : Button
    {
        bool isChecked;
        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public void Toggle() => Checked = !Checked;
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        internal override bool HasClick => true;
        internal override void OnClicked() => Toggle();

        internal override void Inflated(Attrs a)
        {
            base.Inflated(a);
            isChecked = a.Bool("checked", false);
        }

        internal override string DescribeSelf() => Label((Checked ? "[x] " : "[ ] ") + Screen.Q(Text));

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class ImageView : View
    {
        int resource;
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        public Drawable Drawable { get; private set; }
        public void SetImageResource(int resId) { resource = resId; Drawable = resId == 0 ? null : Context.Resources.GetDrawable(resId, null); }
        public void SetImageBitmap(Bitmap bm) { resource = 0; Drawable = bm == null ? null : new BitmapDrawable(Context.Resources, bm); }
        public void SetImageDrawable(Drawable drawable) { resource = 0; Drawable = drawable; }
        public void SetColorFilter(Color color) { }

        internal override void Inflated(Attrs a)
        {
            base.Inflated(a);
            resource = a.Id("src");
        }

        internal override string DescribeSelf() => Drawable is BitmapDrawable b && b.Bitmap != null ? Label("[image " + b.Bitmap.Width + "x" + b.Bitmap.Height + "]" + (HasClick ? " [tap]" : ""))
            : Drawable?.Describe() is string d ? Label("[" + d + "]" + (HasClick ? " [tap]" : "")) : base.DescribeSelf();
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { Clickable = true; }
        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs) { Clickable = true; }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
        public bool Indeterminate { get; set; } = true;
        internal override string DescribeSelf() => Label(Indeterminate ? "[progress]" : "[progress " + Progress + "/" + Max + "]");
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        public Orientation Orientation { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; }
        }
    }

    // Its cells count as rows: "tap <grid id> <n>" taps cell n.
    public class GridLayout : ViewGroup
    {
        public GridLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public int ColumnCount { get; set; }
        internal override int RowCount => ChildCount;
        internal override View RowView(int row) => GetChildAt(row);
        internal override void DescribeChildren(Screen s)
        {
            for (int i = 0; i < ChildCount; i++) s.Row(i, GetChildAt(i));
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context) { }
        public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class Toast : Java.Lang.Object
    {
        readonly string text;
        Toast(string text) { this.text = text; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId));
        public static Toast MakeText(Context context, Java.Lang.ICharSequence text, ToastLength duration) => new Toast(text?.ToString());
        public void Show() => Device.Current.Notice("toast: " + text);
    }

    // ---- adapters ----

    public interface IAdapter : IJavaObject
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter { }
    public interface IFilterable : IJavaObject
    {
        Filter Filter { get; }
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public void NotifyDataSetChanged() => DataSetChanged?.Invoke();
        internal event Action DataSetChanged;
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => Wrap(this[position]);
        internal static Java.Lang.Object Wrap(object o) => o as Java.Lang.Object ?? (o == null ? null : new Java.Lang.String(o.ToString()));
    }

    public class ArrayAdapter : BaseAdapter, IFilterable
    {
        internal readonly List<object> all;
        internal List<object> shown;
        readonly Context context;
        readonly int resource;
        ArrayFilter filter;

        public ArrayAdapter(Context context, int resource, IEnumerable objects)
        {
            this.context = context;
            this.resource = resource;
            all = objects.Cast<object>().ToList();
            shown = all;
        }

        public Context Context => context;
        public override int Count => shown.Count;
        public override Java.Lang.Object GetItem(int position) => BaseAdapter<object>.Wrap(shown[position]);
        public override long GetItemId(int position) => position;
        public virtual Filter Filter => filter ??= new ArrayFilter(this);

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView ?? LayoutInflater.From(context).Inflate(resource, parent, false);
            var text = view as TextView ?? view.FindViewById<TextView>(Android.Resource.Id.Text1);
            if (text != null) text.Text = shown[position]?.ToString();
            return view;
        }

        // Android's ArrayFilter: items whose text, or one of its words, starts with the typed prefix.
        sealed class ArrayFilter : Filter
        {
            readonly ArrayAdapter adapter;
            public ArrayFilter(ArrayAdapter adapter) { this.adapter = adapter; }

            protected override FilterResults PerformFiltering(Java.Lang.ICharSequence constraint)
            {
                var prefix = constraint?.ToString().ToLowerInvariant() ?? "";
                var list = prefix.Length == 0 ? adapter.all : adapter.all.Where(o => (o?.ToString().ToLowerInvariant() ?? "") is string s && (s.StartsWith(prefix) || s.Split(' ').Any(w => w.StartsWith(prefix)))).ToList();
                return new FilterResults { Values = new Values(list), Count = list.Count };
            }

            protected override void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results)
            {
                adapter.shown = ((Values)results.Values).List;
                adapter.NotifyDataSetChanged();
            }

            sealed class Values : Java.Lang.Object
            {
                public readonly List<object> List;
                public Values(List<object> list) { List = list; }
            }
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, objects) { }
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, objects) { }
    }

    public abstract class Filter : Java.Lang.Object
    {
        protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);
        protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);

        internal void Run(string constraint)
        {
            var c = new Java.Lang.String(constraint ?? "");
            PublishResults(c, PerformFiltering(c));
        }

        public class FilterResults : Java.Lang.Object
        {
            public Java.Lang.Object Values { get; set; }
            public int Count { get; set; }
        }
    }

    public class FilterResults : Filter.FilterResults { }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

    }

}
