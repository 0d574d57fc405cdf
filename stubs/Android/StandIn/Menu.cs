// Stand-in device (Android's MenuBuilder/MenuItemImpl/MenuPopupHelper): menus inflated from menu/*.xml, shown as lines, picked by "menu <id|title>".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;

namespace StandIn
{
    public class Menu : Java.Lang.Object, ISubMenu
    {
        internal readonly List<MenuItem> items = new List<MenuItem>();
        readonly Context context;
        internal MenuItem parentItem;
        public bool OptionalIconsVisible;

        public Menu(Context context) { this.context = context; }

        public IMenuItem Add(string title) => Add(0, 0, 0, title);
        public IMenuItem Add(int titleRes) => Add(0, 0, 0, titleRes);
        public IMenuItem Add(int groupId, int itemId, int order, int titleRes) => Add(groupId, itemId, order, context.GetString(titleRes));
        public IMenuItem Add(int groupId, int itemId, int order, string title)
        {
            var item = new MenuItem(context, groupId, itemId, order, title);
            int i = items.FindLastIndex(x => x.Order <= order);
            items.Insert(i + 1, item);
            return item;
        }
        public ISubMenu AddSubMenu(string title) => AddSubMenu(0, 0, 0, title);
        public ISubMenu AddSubMenu(int groupId, int itemId, int order, string title)
        {
            var item = (MenuItem)Add(groupId, itemId, order, title);
            item.subMenu = new Menu(context) { parentItem = item };
            return item.subMenu;
        }

        public IMenuItem FindItem(int id)
        {
            foreach (var i in items)
            {
                if (i.ItemId == id) return i;
                var sub = i.subMenu?.FindItem(id);
                if (sub != null) return sub;
            }
            return null;
        }

        public IMenuItem GetItem(int index) => items[index];
        public int Size() => items.Count;
        public void RemoveItem(int id) => items.RemoveAll(i => i.ItemId == id);
        public void RemoveGroup(int groupId) => items.RemoveAll(i => i.GroupId == groupId);
        public void Clear() => items.Clear();
        public bool HasVisibleItems => items.Any(i => i.IsVisible);
        public void SetGroupVisible(int group, bool visible) { foreach (var i in items.Where(i => i.GroupId == group)) i.SetVisible(visible); }
        public void SetGroupEnabled(int group, bool enabled) { foreach (var i in items.Where(i => i.GroupId == group)) i.SetEnabled(enabled); }
        public IMenuItem Item => parentItem;
        public ISubMenu SetHeaderTitle(string title) => this;

        internal IEnumerable<MenuItem> Visible => items.Where(i => i.IsVisible);

        // menu/*.xml: <menu><item android:id android:title ...><menu>...</menu></item><group android:id><item/></group></menu>
        public static void Inflate(Context context, int menuRes, Menu menu) => Fill(context, Device.Current.Res.Xml(menuRes), menu, 0);

        static void Fill(Context context, XElement e, Menu menu, int group)
        {
            foreach (var x in e.Elements())
            {
                var a = new Attrs(x, context);
                if (x.Name.LocalName == "group") { Fill(context, x, menu, a.Id("id")); continue; }
                if (x.Name.LocalName != "item") continue;
                var item = (MenuItem)menu.Add(group, a.Id("id"), int.TryParse(a.Get("orderInCategory"), out int o) ? o : 0, a.Text("title") ?? "");
                item.SetVisible(a.Get("visible") != "false").SetEnabled(a.Get("enabled") != "false").SetCheckable(a.Get("checkable") == "true").SetChecked(a.Get("checked") == "true");
                item.icon = a.Id("icon");
                var actionView = a.Get("actionViewClass");
                if (actionView != null)
                {
                    var t = Inflater.ViewType(actionView) ?? throw new InflateException("no stand-in view type " + actionView);
                    item.SetActionView((View)(t.GetConstructor(new[] { typeof(Context), typeof(Android.Util.IAttributeSet) }) is var c && c != null ? c.Invoke(new object[] { context, null }) : Activator.CreateInstance(t, context)));
                    item.ActionView.Id = item.ItemId;
                }
                var sub = x.Element("menu");
                if (sub != null)
                {
                    item.subMenu = new Menu(context) { parentItem = item };
                    Fill(context, sub, item.subMenu, 0);
                }
            }
        }
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        readonly Context context;
        internal Menu subMenu;
        internal int icon;
        string title;
        bool visible = true, enabled = true, checkable, isChecked;
        IMenuItemOnMenuItemClickListener listener;

        internal MenuItem(Context context, int groupId, int itemId, int order, string title)
        {
            this.context = context;
            GroupId = groupId;
            ItemId = itemId;
            Order = order;
            this.title = title;
        }

        public int ItemId { get; }
        public int GroupId { get; }
        public int Order { get; }
        public string Title => title;
        public Java.Lang.ICharSequence TitleFormatted => new Java.Lang.String(title ?? "");
        public IMenuItem SetTitle(string title) { this.title = title; return this; }
        public IMenuItem SetTitle(int title) => SetTitle(context.GetString(title));
        public IMenuItem SetVisible(bool visible) { this.visible = visible; return this; }
        public bool IsVisible => visible;
        public IMenuItem SetEnabled(bool enabled) { this.enabled = enabled; return this; }
        public bool IsEnabled => enabled;
        public IMenuItem SetCheckable(bool checkable) { this.checkable = checkable; return this; }
        public bool IsCheckable => checkable;
        public IMenuItem SetChecked(bool @checked) { isChecked = @checked; return this; }
        public bool IsChecked => isChecked;
        public IMenuItem SetIcon(int iconRes) { icon = iconRes; return this; }
        public IMenuItem SetIcon(Drawable icon) => this;
        public Drawable Icon => icon == 0 ? null : context.Resources.GetDrawable(icon, null);
        public bool HasSubMenu => subMenu != null;
        public ISubMenu SubMenu => subMenu;
        public IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener menuItemClickListener) { listener = menuItemClickListener; return this; }
        internal bool Invoke() => listener?.OnMenuItemClick(this) ?? false;
        public View ActionView { get; private set; }
        public IMenuItem SetActionView(View view) { ActionView = view; return this; }

        public override string ToString() => title;
    }

    // A popup menu (PopupMenu, a sub-menu of the options menu) above the activity.
    public sealed class MenuPopup : IOverlay
    {
        Menu menu;
        readonly Func<IMenuItem, bool> click;
        readonly Action dismissed;

        // Shows the popup; click gets the chosen item (after the popup closed), dismissed runs when it closes without one.
        public MenuPopup(Activity owner, ISubMenu menu, Func<IMenuItem, bool> click, Action dismissed = null)
        {
            Owner = owner;
            this.menu = (Menu)menu;
            this.click = click;
            this.dismissed = dismissed;
        }

        public Activity Owner { get; }
        public View Root => null;
        public void Show() => Device.Current.ShowOverlay(this);
        public void Dismiss() => Device.Current.HideOverlay(this);

        internal static string Items(IMenu menu) => menu == null ? "" : string.Join(" | ", ((Menu)menu).Visible.Select(i => Name(i)));

        static string Name(MenuItem i) => (i.Title ?? Device.Current.Res.Name(i.ItemId)) + (i.IsCheckable ? i.IsChecked ? " [x]" : " [ ]" : "") + (i.HasSubMenu ? " >" : "") + (i.IsEnabled ? "" : " (disabled)");

        internal static MenuItem Find(IMenu menu, string key) => menu == null ? null : ((Menu)menu).Visible.FirstOrDefault(i => Device.Current.Res.Name(i.ItemId) == key)
            ?? ((Menu)menu).Visible.FirstOrDefault(i => string.Equals(i.Title, key, StringComparison.OrdinalIgnoreCase));

        public void Describe(Screen s)
        {
            s.Line("-- menu" + (menu.parentItem != null ? ": " + menu.parentItem.Title : "") + " --");
            int n = 0;
            foreach (var i in menu.Visible) s.Line("  [" + n++ + "] " + Name(i));
        }

        bool Choose(MenuItem item)
        {
            if (item == null || !item.IsEnabled) return false;
            if (item.HasSubMenu) { menu = item.subMenu; return true; }
            Dismiss();
            if (click != null) click(item); else item.Invoke();
            return true;
        }

        public bool DoMenu(string idOrTitle) => Choose(Find(menu, idOrTitle));
        public bool DoItem(int index) => Choose(menu.Visible.ElementAtOrDefault(index));
        public bool DoButton(string which) => false;
        public bool DoDate(DateTime date) => false;
        public void DoBack()
        {
            Dismiss();
            dismissed?.Invoke();
        }
    }
}
