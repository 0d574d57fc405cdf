// Stand-in for Google.Android.Material.Tabs (TabLayout, TabLayoutMediator): called members only; no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Util;
using Android.Widget;
using AndroidX.ViewPager2.Widget;

namespace Google.Android.Material.Tabs
{
    [global::Android.Runtime.Register("com.google.android.material.tabs.TabLayout")]
    public class TabLayout : FrameLayout
    {
        readonly List<Tab> tabs = new List<Tab>();
        Tab selected;

        public TabLayout(Context context) : base(context) { }
        public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public event EventHandler<TabSelectedEventArgs> TabSelected;

        public int TabCount => tabs.Count;
        public int SelectedTabPosition => selected?.Position ?? -1;

        public Tab NewTab() => new Tab(this);
        public Tab GetTabAt(int index) => index >= 0 && index < tabs.Count ? tabs[index] : null;
        public void AddTab(Tab tab) => AddTab(tab, tabs.Count == 0);

        public void AddTab(Tab tab, bool setSelected)
        {
            tab.Position = tabs.Count;
            tabs.Add(tab);
            if (setSelected)
            {
                SelectTab(tab);
            }
        }

        public void RemoveAllTabs()
        {
            tabs.Clear();
            selected = null;
        }

        public void SelectTab(Tab tab)
        {
            if (tab != selected)
            {
                selected = tab;
                TabSelected?.Invoke(this, new TabSelectedEventArgs(tab));
            }
        }

        // "tab <index>": the user taps that tab.
        internal override bool DoTab(int index)
        {
            var tab = GetTabAt(index);
            if (tab == null)
            {
                return false;
            }
            SelectTab(tab);
            return true;
        }

        internal override string DescribeSelf() => Label("tabs: " + string.Join(" | ", tabs.Select(t => "[" + t.Position + "] " + (t.Text ?? StandIn.Device.Current.Res.Name(t.Icon)) + (t == selected ? " *" : ""))));

        public class Tab : Java.Lang.Object
        {
            readonly TabLayout parent;

            internal Tab(TabLayout parent)
            {
                this.parent = parent;
            }

            public int Position { get; internal set; } = -1;
            public string Text { get; private set; }
            internal int Icon;
            internal bool IsSelected => parent.selected == this;

            public Tab SetText(int resId)
            {
                Text = parent.Context.GetString(resId);
                return this;
            }

            public Tab SetIcon(int resId)
            {
                Icon = resId;
                return this;
            }

        }

        public class TabSelectedEventArgs : EventArgs
        {
            public TabSelectedEventArgs(Tab tab)
            {
                Tab = tab;
            }

            public Tab Tab { get; }
        }
    }

    public sealed class TabLayoutMediator : Java.Lang.Object
    {
        readonly TabLayout tabLayout;
        readonly ViewPager2 viewPager;
        readonly ITabConfigurationStrategy strategy;
        bool attached;

        public TabLayoutMediator(TabLayout tabLayout, ViewPager2 viewPager, ITabConfigurationStrategy strategy)
        {
            this.tabLayout = tabLayout;
            this.viewPager = viewPager;
            this.strategy = strategy;
        }

        public interface ITabConfigurationStrategy : global::Android.Runtime.IJavaObject
        {
            void OnConfigureTab(TabLayout.Tab tab, int position);
        }

        public void Attach()
        {
            if (attached)
            {
                throw new Java.Lang.IllegalStateException("TabLayoutMediator is already attached");
            }
            if (viewPager.Adapter == null)
            {
                throw new Java.Lang.IllegalStateException("TabLayoutMediator attached before ViewPager2 has an adapter");
            }
            attached = true;
            viewPager.RegisterOnPageChangeCallback(new PageCallback(tabLayout));
            tabLayout.TabSelected += (s, e) => viewPager.SetCurrentItem(e.Tab.Position, true);
            viewPager.Adapter.Changed += (s, e) => Populate();
            Populate();
        }

        void Populate()
        {
            tabLayout.RemoveAllTabs();
            for (int i = 0; i < viewPager.Adapter.ItemCount; i++)
            {
                var tab = tabLayout.NewTab();
                strategy.OnConfigureTab(tab, i);
                tabLayout.AddTab(tab, false);
            }
            if (tabLayout.TabCount > 0)
            {
                tabLayout.SelectTab(tabLayout.GetTabAt(Math.Min(viewPager.CurrentItem, tabLayout.TabCount - 1)));
            }
        }

        sealed class PageCallback : ViewPager2.OnPageChangeCallback
        {
            readonly TabLayout tabs;

            public PageCallback(TabLayout tabs)
            {
                this.tabs = tabs;
            }

            public override void OnPageSelected(int position)
            {
                var tab = tabs.GetTabAt(position);
                if (tab != null && !tab.IsSelected)
                {
                    tabs.SelectTab(tab);
                }
            }
        }
    }
}
