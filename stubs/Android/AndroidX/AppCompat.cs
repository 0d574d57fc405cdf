// Stand-in for AndroidX.AppCompat (AppCompatActivity, AlertDialog, Toolbar, PopupMenu, MenuBuilder, AppCompatButton): called members only; dialogs and menus show on the device screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using StandIn;

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }

    public class AlertDialog : Dialog
    {
        internal string Message;
        internal Android.Views.View CustomView;
        internal string[] Items;
        internal IListAdapter Adapter;
        internal int CheckedItem = -2;
        internal EventHandler<DialogClickEventArgs> ItemHandler;
        readonly string[] buttonTexts = new string[3];
        readonly EventHandler<DialogClickEventArgs>[] handlers = new EventHandler<DialogClickEventArgs>[3];
        readonly Button[] buttons = new Button[3];
        readonly List<Android.Views.View> rows = new List<Android.Views.View>();
        static readonly string[] names = { "positive", "negative", "neutral" };

        protected internal AlertDialog(Context context) : base(context) { }

        public void SetIcon(int iconId) { }

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
        {
            buttonTexts[-1 - whichButton] = text;
            handlers[-1 - whichButton] = handler;
        }

        public Button GetButton(int whichButton)
        {
            EnsureCreated();
            return whichButton < 0 && whichButton >= -3 ? buttons[-1 - whichButton] : null;
        }

        // Builds the window like AlertController: message, custom view, list, then the buttons.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            var root = new LinearLayout(Context) { Orientation = Orientation.Vertical };
            if (Message != null)
            {
                root.AddView(new TextView(Context) { Text = Message });
            }
            if (CustomView != null)
            {
                (CustomView.Parent as ViewGroup)?.RemoveView(CustomView);
                root.AddView(CustomView);
            }
            for (int i = 0; i < (Items?.Length ?? Adapter?.Count ?? 0); i++)
            {
                int which = i;
                var row = Items != null ? new TextView(Context) { Text = Items[i] } : Adapter.GetView(i, null, root);
                row.Click += (s, e) => ClickItem(which);
                rows.Add(row);
                root.AddView(row);
            }
            for (int b = 0; b < 3; b++)
            {
                if (buttonTexts[b] == null)
                {
                    continue;
                }
                int which = -1 - b;
                buttons[b] = new Button(Context) { Text = buttonTexts[b] };
                buttons[b].Click += (s, e) =>
                {
                    handlers[-1 - which]?.Invoke(this, new DialogClickEventArgs(which));
                    Dismiss();
                };
                root.AddView(buttons[b]);
            }
            SetContentView(root);
        }

        void ClickItem(int which)
        {
            if (CheckedItem > -2)
            {
                CheckedItem = which;
            }
            ItemHandler?.Invoke(this, new DialogClickEventArgs(which));
            if (CheckedItem == -2)
            {
                Dismiss();
            }
        }

        internal override void DescribeDialog(Screen s)
        {
            s.Line("-- dialog" + (title != null ? ": " + title : "") + " --");
            s.Nested(() =>
            {
                s.Line(Message);
                if (CustomView != null)
                {
                    s.View(CustomView);
                }
                for (int i = 0; i < rows.Count; i++)
                {
                    var mark = CheckedItem > -2 ? (CheckedItem == i ? "[x] " : "[ ] ") : "";
                    if (Items != null)
                    {
                        s.Line("[" + i + "] " + mark + Items[i]);
                    }
                    else
                    {
                        s.Row(i, rows[i], mark);
                    }
                }
                var shown = Enumerable.Range(0, 3).Where(b => buttons[b] != null && buttons[b].Visibility == ViewStates.Visible).ToList();
                s.Line(shown.Count == 0 ? null : "buttons: " + string.Join("  ", shown.Select(b => "[" + names[b] + ": " + buttons[b].Text + "]" + (buttons[b].Enabled ? "" : " (disabled)"))));
            });
        }

        internal override bool DoButton(string which)
        {
            int b = Array.IndexOf(names, which.ToLowerInvariant());
            var button = b >= 0 ? buttons[b] : buttons.FirstOrDefault(x => x != null && string.Equals(x.Text, which, StringComparison.OrdinalIgnoreCase));
            return button != null && button.Visibility == ViewStates.Visible && button.PerformClick();
        }

        internal override bool DoItem(int index)
        {
            if (index < 0 || index >= rows.Count)
            {
                return false;
            }
            ClickItem(index);
            return true;
        }

        public class Builder : Java.Lang.Object
        {
            readonly List<Action<AlertDialog>> steps = new List<Action<AlertDialog>>();

            public Builder(Context context)
            {
                Context = context;
            }

            public Context Context { get; }

            internal Builder Step(Action<AlertDialog> step)
            {
                steps.Add(step);
                return this;
            }

            string Text(int resId) => Context.GetString(resId);

            public Builder SetTitle(int titleId) => SetTitle(Text(titleId));
            public Builder SetTitle(string title) => Step(d => d.SetTitle(title));
            public Builder SetMessage(int messageId) => SetMessage(Text(messageId));
            public Builder SetMessage(string message) => Step(d => d.Message = message);
            public Builder SetView(Android.Views.View view) => Step(d => d.CustomView = view);
            public Builder SetIcon(int iconId) => this;
            public Builder SetCancelable(bool cancelable) => Step(d => d.SetCancelable(cancelable));
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(Text(textId), handler);
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.SetButton(-1, text, handler));
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(Text(textId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.SetButton(-2, text, handler));
            public Builder SetNeutralButton(int textId, EventHandler<DialogClickEventArgs> handler) => SetNeutralButton(Text(textId), handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Step(d => d.SetButton(-3, text, handler));
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) => Step(d => { d.Items = items; d.ItemHandler = handler; });
            public Builder SetAdapter(IListAdapter adapter, EventHandler<DialogClickEventArgs> handler) => Step(d => { d.Adapter = adapter; d.ItemHandler = handler; });

            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
                => Step(d => { d.Items = items; d.CheckedItem = checkedItem; d.ItemHandler = handler; });

            public AlertDialog Create()
            {
                var dialog = new AlertDialog(Context);
                foreach (var step in steps)
                {
                    step(dialog);
                }
                return dialog;
            }

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }
}

namespace AndroidX.AppCompat.View.Menu
{
    public class MenuBuilder : StandIn.Menu
    {
        public MenuBuilder(Context context) : base(context) { }

        public void SetOptionalIconsVisible(bool visible) => OptionalIconsVisible = visible;
    }
}

namespace AndroidX.AppCompat.Content.Res
{
    public static class AppCompatResources { }
}

namespace AndroidX.AppCompat.Widget
{
    [Android.Runtime.Register("androidx.appcompat.widget.AppCompatButton")]
    public class AppCompatButton : Button
    {
        public AppCompatButton(Context context) : base(context) { }
        public AppCompatButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    [Android.Runtime.Register("androidx.appcompat.widget.Toolbar")]
    public class Toolbar : ViewGroup
    {
        string title, subtitle;
        View.Menu.MenuBuilder menu;
        bool navigationIcon;

        public Toolbar(Context context) : base(context) { }
        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<NavigationClickEventArgs> NavigationClick;
        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public string Title { get => title; set => title = value; }
        public string Subtitle { get => subtitle; set => subtitle = value; }
        public IMenu Menu => menu ??= new View.Menu.MenuBuilder(Context);

        public void SetTitle(int resId) => Title = Context.GetString(resId);
        // The items' action views (app:actionViewClass) sit in the toolbar.
        public void InflateMenu(int resId)
        {
            new MenuInflater(Context).Inflate(resId, Menu);
            for (int i = 0; i < menu.Size(); i++)
            {
                var item = menu.GetItem(i);
                if (item.ActionView != null && item.ActionView.Parent == null)
                {
                    if (item.ActionView is SearchView search)
                    {
                        search.Item = item;
                    }
                    AddView(item.ActionView);
                }
            }
        }

        internal override void Inflated(Attrs a)
        {
            base.Inflated(a);
            title = a.Text("title");
            subtitle = a.Text("subtitle");
            navigationIcon = a.Get("navigationIcon") != null;
            if (a.Id("menu") != 0)
            {
                InflateMenu(a.Id("menu"));
            }
        }

        internal override string ScreenText => Title;

        internal override void Describe(Screen s)
        {
            if (Visibility != ViewStates.Visible)
            {
                return;
            }
            var items = menu == null ? "" : MenuPopup.Items(menu);
            s.Line(Label("[toolbar] " + Screen.Q(title) + (subtitle != null ? " / " + Screen.Q(subtitle) : "") + (navigationIcon ? "  [tap " + IdName + " = navigate up]" : "") + (items.Length > 0 ? "  menu: " + items : "")));
            DescribeChildren(s);
        }

        internal override bool HasClick => navigationIcon || base.HasClick;

        // A tap on the toolbar is its navigation button (the up arrow).
        public override bool PerformClick()
        {
            if (!navigationIcon)
            {
                return base.PerformClick();
            }
            NavigationClick?.Invoke(this, new NavigationClickEventArgs(this));
            return true;
        }

        internal override bool DoMenu(string idOrTitle)
        {
            var item = menu == null ? null : MenuPopup.Find(menu, idOrTitle);
            if (item == null || !item.IsEnabled)
            {
                return false;
            }
            if (item.HasSubMenu)
            {
                new MenuPopup(ContextWrapper.ActivityOf(Context), item.SubMenu, Click).Show();
            }
            else
            {
                Click(item);
            }
            return true;
        }

        bool Click(IMenuItem item)
        {
            var e = new MenuItemClickEventArgs(true, item);
            MenuItemClick?.Invoke(this, e);
            return e.Handled;
        }

        public class NavigationClickEventArgs : EventArgs
        {
            public NavigationClickEventArgs(Android.Views.View view)
            {
                View = view;
            }

            public Android.Views.View View { get; }
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, IMenuItem item)
            {
                Handled = handled;
                Item = item;
            }

            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }
    }

    [Android.Runtime.Register("androidx.appcompat.widget.SearchView")]
    public class SearchView : LinearLayout
    {
        string query = "";
        bool iconified = true;
        internal IMenuItem Item;

        public SearchView(Context context) : base(context) { }
        public SearchView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler SearchClick;
        public event EventHandler<QueryTextChangeEventArgs> QueryTextChange;
        public event EventHandler<CloseEventArgs> Close;

        void SetQuery(string text)
        {
            if (text != query)
            {
                query = text;
                QueryTextChange?.Invoke(this, new QueryTextChangeEventArgs(true, text));
            }
        }

        // As the action view of a toolbar item it is shown only while that item is visible.
        public override ViewStates Visibility
        {
            get => Item != null && !Item.IsVisible ? ViewStates.Gone : base.Visibility;
            set => base.Visibility = value;
        }

        internal override bool HasClick => true;

        // A tap on the collapsed view is the search icon; on the open one, its X: clears the query, or closes when empty.
        public override bool PerformClick()
        {
            if (iconified)
            {
                iconified = false;
                SearchClick?.Invoke(this, EventArgs.Empty);
            }
            else if (query.Length > 0)
            {
                SetQuery("");
            }
            else
            {
                var e = new CloseEventArgs(true);
                Close?.Invoke(this, e);
                if (Close == null || !e.Handled)
                {
                    iconified = true;
                }
            }
            return true;
        }

        internal override bool DoType(string text)
        {
            if (iconified)
            {
                PerformClick();
            }
            SetQuery(text);
            return true;
        }

        internal override string DescribeSelf() => Label(iconified ? "[search]" : "[search] " + Screen.Q(query) + " [tap = X]");

        public class QueryTextChangeEventArgs : EventArgs
        {
            public QueryTextChangeEventArgs(bool handled, string newText)
            {
                Handled = handled;
                NewText = newText;
            }

            public bool Handled { get; set; }
            public string NewText { get; }
        }

        public class CloseEventArgs : EventArgs
        {
            public CloseEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }
    }

    public class PopupMenu : Java.Lang.Object
    {
        readonly Context context;
        readonly View.Menu.MenuBuilder menu;
        IOnMenuItemClickListener listener;

        public PopupMenu(Context context, Android.Views.View anchor)
        {
            this.context = context;
            menu = new View.Menu.MenuBuilder(context);
        }

        public IMenu Menu => menu;

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public void Inflate(int menuRes) => new MenuInflater(context).Inflate(menuRes, menu);
        public void SetOnMenuItemClickListener(IOnMenuItemClickListener listener) => this.listener = listener;

        public void Show() => new MenuPopup(ContextWrapper.ActivityOf(context), menu, item =>
        {
            var e = new MenuItemClickEventArgs(true, item);
            MenuItemClick?.Invoke(this, e);
            return listener?.OnMenuItemClick(item) ?? e.Handled;
        }).Show();

        public interface IOnMenuItemClickListener : Android.Runtime.IJavaObject
        {
            bool OnMenuItemClick(IMenuItem item);
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, IMenuItem item)
            {
                Handled = handled;
                Item = item;
            }

            public bool Handled { get; set; }
            public IMenuItem Item { get; }
        }
    }
}
