// Stand-in for Mono.Android (Android.Views): the view tree, menus, windows; no rendering, views describe themselves to StandIn.Screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Util;
using StandIn;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum GravityFlags { NoGravity = 0, Left = 3, Right = 5, Top = 48, Bottom = 80, CenterVertical = 16, CenterHorizontal = 1, Center = 17, Start = 8388611, End = 8388613 }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }
    public enum Keycode { Enter = 66, Back = 4, F10 = 140 }

    public enum MeasureSpecMode { Unspecified = 0, AtMost = int.MinValue, Exactly = 0x40000000 }

    public interface IViewParent : IJavaObject
    {
        IViewParent Parent { get; }
    }

    public class MotionEvent : Java.Lang.Object
    {
        public MotionEvent(MotionEventActions action) { Action = action; }
        public MotionEventActions Action { get; }
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(Keycode code) { KeyCode = code; }
        public Keycode KeyCode { get; }
    }

    public class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper(Context @base) : base(@base) { }
        public ContextThemeWrapper(Context @base, int themeResId) : base(@base) { }
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;
        internal ViewGroup parent;
        internal Window window;
        IOnClickListener clickListener;
        IOnLongClickListener longClickListener;
        ViewStates visibility;
        ViewGroup.LayoutParams layoutParams;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }
        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }
        public View(IntPtr handle, JniHandleOwnership transfer) { }

        public Context Context { get; }
        public Resources Resources => Context.Resources;
        public int Id { get; set; } = NoId;
        public virtual ViewStates Visibility { get => visibility; set => visibility = value; }
        public virtual bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool Focusable { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public string ContentDescription { get; set; }
        public virtual Drawable Background { get; set; }
        public IViewParent Parent => parent;
        public View RootView { get { View v = this; while (v.parent != null) v = v.parent; return v; } }
        public ViewGroup.LayoutParams LayoutParameters { get => layoutParams; set => layoutParams = value; }
        public int Width => 0;
        public int Height => 0;
        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public IBinder WindowToken => Window != null ? new Binder() : null;
        internal Window Window { get { for (View v = this; v != null; v = v.parent) if (v.window != null) return v.window; return null; } }
        public bool HasFocus => IsFocused;
        public bool IsFocused => Window?.focus == this;

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;
        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public void SetOnClickListener(IOnClickListener l) => clickListener = l;

        internal virtual bool HasClick => Click != null || clickListener != null || Clickable;
        internal bool HasLongClick => LongClick != null || longClickListener != null;

        public virtual bool PerformClick()
        {
            if (!Enabled) return false;
            if (Touch != null)
            {
                var e = new TouchEventArgs(false, new MotionEvent(MotionEventActions.Up));
                Touch(this, e);
                if (e.Handled) return true;
            }
            return CallOnClick();
        }

        public bool CallOnClick()
        {
            OnClicked();
            if (Click == null && clickListener == null) return false;
            Click?.Invoke(this, EventArgs.Empty);
            clickListener?.OnClick(this);
            return true;
        }

        // Before the click listeners: CompoundButton toggles here.
        internal virtual void OnClicked() { }

        public bool PerformLongClick()
        {
            var e = new LongClickEventArgs(true);
            LongClick?.Invoke(this, e);
            return longClickListener?.OnLongClick(this) ?? e.Handled;
        }

        public T FindViewById<T>(int id) where T : View => (T)FindViewTraversal(id);
        public View FindViewById(int id) => FindViewTraversal(id);
        internal virtual View FindViewTraversal(int id) => id == Id ? this : null;

        public bool Post(Action action) { Device.Current.Post(action); return true; }
        public bool PostDelayed(Action action, long delayMillis)
        {
            System.Threading.Tasks.Task.Delay((int)delayMillis).ContinueWith(_ => Device.Current.Post(action));
            return true;
        }

        public bool RequestFocus()
        {
            var w = Window;
            if (w == null || w.focus == this) return w != null;
            var old = w.focus;
            w.focus = this;
            old?.FocusChange?.Invoke(old, new FocusChangeEventArgs(false));
            FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
            return true;
        }

        public void ClearFocus()
        {
            var w = Window;
            if (w?.focus != this) return;
            w.focus = null;
            FocusChange?.Invoke(this, new FocusChangeEventArgs(false));
        }

        public virtual void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public virtual void SetBackgroundResource(int resid) { }
        public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }

        protected virtual void OnFinishInflate() { }
        internal void FinishInflate() => OnFinishInflate();

        // ---- stand-in hooks: inflation, screen, commands ----

        // Reads the xml attributes after the inflater made the view with its (Context, IAttributeSet) constructor.
        internal virtual void Inflated(Attrs a)
        {
            var id = a.Id("id");
            if (id != 0) Id = id;
            var vis = a.Get("visibility");
            if (vis != null) Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
            if (a.Get("enabled") == "false") Enabled = false;
            if (a.Get("clickable") == "true") Clickable = true;
            ContentDescription = a.Text("contentDescription");
        }

        internal string IdName => Id > 0 || Id < -1 ? Device.Current.Res.Name(Id) : null;

        // "id: text" for one screen line (null: nothing to show).
        internal string Label(string text)
        {
            var s = IdName != null ? IdName + (text != null ? ": " + text : "") : text;
            return s == null ? null : Enabled ? s : s + " (disabled)";
        }

        // The text a "tap <text>" matches.
        internal virtual string ScreenText => ContentDescription;

        internal virtual string DescribeSelf() => HasClick || HasLongClick ? Label("[tap]") : null;

        internal virtual void Describe(Screen s)
        {
            if (Visibility != ViewStates.Visible) return;
            s.Line(DescribeSelf());
            DescribeChildren(s);
        }

        internal virtual void DescribeChildren(Screen s) { }

        // Lists (ListView, RecyclerView, ViewPager2...): rows for "tap <id> <row>"; RowCount -1 = not a list.
        internal virtual int RowCount => -1;
        internal virtual View RowView(int row) => null;

        internal virtual bool DoType(string text) => false;
        internal virtual bool DoPick(int index) => false;
        internal virtual bool DoTab(int index) => false;
        internal virtual bool DoPref(string key) => false;
        internal virtual bool DoMenu(string idOrTitle) => false;
        internal virtual bool DoDate(DateTime date) => false;

        public interface IOnClickListener : IJavaObject { void OnClick(View v); }
        public interface IOnLongClickListener : IJavaObject { bool OnLongClick(View v); }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled) { Handled = handled; }
            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
            public bool Handled { get; set; }
            public MotionEvent Event { get; }
        }

        public class FocusChangeEventArgs : EventArgs
        {
            public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
            public bool HasFocus { get; }
        }

        public static class MeasureSpec
        {
            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & 0x3fffffff) | (int)mode;
            public static int GetSize(int measureSpec) => measureSpec & 0x3fffffff;
        }
    }

    public class ViewGroup : View, IViewParent
    {
        internal readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

        internal IReadOnlyList<View> Children => children;
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;

        public virtual void AddView(View child) => AddView(child, -1);
        public virtual void AddView(View child, int index)
        {
            if (child.parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            child.parent = this;
            if (index < 0 || index > children.Count) children.Add(child); else children.Insert(index, child);
        }
        public void AddView(View child, LayoutParams @params) { child.LayoutParameters = @params; AddView(child); }
        public void AddView(View child, int width, int height) { child.LayoutParameters = new LayoutParams(width, height); AddView(child); }

        public virtual void RemoveView(View view)
        {
            if (children.Remove(view)) view.parent = null;
        }
        public virtual void RemoveAllViews()
        {
            foreach (var c in children) c.parent = null;
            children.Clear();
        }

        internal override View FindViewTraversal(int id)
        {
            if (id == Id) return this;
            foreach (var c in children)
            {
                var v = c.FindViewTraversal(id);
                if (v != null) return v;
            }
            return null;
        }

        internal override void DescribeChildren(Screen s)
        {
            foreach (var c in children.ToList()) c.Describe(s);
        }

        internal override bool DoType(string text) => children.Any(c => c.Visibility == ViewStates.Visible && c.DoType(text));
        internal override bool DoPick(int index) => children.Any(c => c.Visibility == ViewStates.Visible && c.DoPick(index));
        internal override bool DoDate(DateTime date) => children.Any(c => c.Visibility == ViewStates.Visible && c.DoDate(date));

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
        }
    }

    public class Window : Java.Lang.Object
    {
        internal View focus;
        internal Window(Context context, View decor) { Context = context; DecorView = decor; }
        public Context Context { get; }
        public View DecorView { get; }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);
        public static LayoutInflater FromContext(Context context) => From(context);
        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => Inflater.Inflate(Context, resource, root, attachToRoot);
    }

    public interface IMenu : IJavaObject
    {
        IMenuItem Add(string title);
        IMenuItem Add(int titleRes);
        IMenuItem Add(int groupId, int itemId, int order, string title);
        IMenuItem Add(int groupId, int itemId, int order, int titleRes);
        ISubMenu AddSubMenu(string title);
        ISubMenu AddSubMenu(int groupId, int itemId, int order, string title);
        IMenuItem FindItem(int id);
        IMenuItem GetItem(int index);
        int Size();
        void RemoveItem(int id);
        void RemoveGroup(int groupId);
        void Clear();
        bool HasVisibleItems { get; }
        void SetGroupVisible(int group, bool visible);
        void SetGroupEnabled(int group, bool enabled);
    }

    public interface ISubMenu : IMenu
    {
        IMenuItem Item { get; }
        ISubMenu SetHeaderTitle(string title);
    }

    public interface IMenuItem : IJavaObject
    {
        int ItemId { get; }
        int GroupId { get; }
        int Order { get; }
        Java.Lang.ICharSequence TitleFormatted { get; }
        IMenuItem SetTitle(string title);
        IMenuItem SetTitle(int title);
        IMenuItem SetVisible(bool visible);
        bool IsVisible { get; }
        IMenuItem SetEnabled(bool enabled);
        bool IsEnabled { get; }
        IMenuItem SetCheckable(bool checkable);
        bool IsCheckable { get; }
        IMenuItem SetChecked(bool @checked);
        bool IsChecked { get; }
        IMenuItem SetIcon(int iconRes);
        IMenuItem SetIcon(Drawable icon);
        Drawable Icon { get; }
        bool HasSubMenu { get; }
        ISubMenu SubMenu { get; }
        IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener menuItemClickListener);
        View ActionView { get; }
        IMenuItem SetActionView(View view);
    }

    public interface IMenuItemOnMenuItemClickListener : IJavaObject
    {
        bool OnMenuItemClick(IMenuItem item);
    }

    public class MenuInflater : Java.Lang.Object
    {
        readonly Context context;
        public MenuInflater(Context context) { this.context = context; }
        public void Inflate(int menuRes, IMenu menu) => StandIn.Menu.Inflate(context, menuRes, (StandIn.Menu)menu);
    }
}
