// Stand-in for AndroidX.ViewPager2 (ViewPager2, FragmentStateAdapter): called members only; shows the current page, no rendering.
using System.Collections.Generic;
using System.Threading;
using Android.Content;
using Android.Util;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.ViewPager2.Adapter;

namespace AndroidX.ViewPager2.Widget
{
    using RecyclerView = global::AndroidX.RecyclerView.Widget.RecyclerView;

    [Android.Runtime.Register("androidx.viewpager2.widget.ViewPager2")]
    public class ViewPager2 : ViewGroup
    {
        readonly List<OnPageChangeCallback> callbacks = new List<OnPageChangeCallback>();
        RecyclerView.Adapter adapter;
        int current;
        bool posted;

        public ViewPager2(Context context) : base(context) { }
        public ViewPager2(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public RecyclerView.Adapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter != null)
                {
                    adapter.Changed -= AdapterChanged;
                }
                adapter = value;
                if (adapter != null)
                {
                    adapter.Changed += AdapterChanged;
                }
                current = 0;
                AdapterChanged(null, null);
            }
        }

        public int CurrentItem
        {
            get => current;
            set => SetCurrentItem(value, true);
        }

        public void SetCurrentItem(int item, bool smoothScroll)
        {
            if (adapter == null || adapter.ItemCount == 0)
            {
                return;
            }
            item = System.Math.Clamp(item, 0, adapter.ItemCount - 1);
            if (item == current)
            {
                return;
            }
            current = item;
            ShowPage();
            foreach (var c in callbacks.ToArray())
            {
                c.OnPageSelected(item);
            }
        }

        public void RegisterOnPageChangeCallback(OnPageChangeCallback callback) => callbacks.Add(callback);

        // Pages are laid out after the current UI work, as a real layout pass would.
        void AdapterChanged(object sender, System.EventArgs e)
        {
            if (posted)
            {
                return;
            }
            posted = true;
            var ui = SynchronizationContext.Current;
            if (ui == null)
            {
                ShowPage();
            }
            else
            {
                ui.Post(_ => ShowPage(), null);
            }
        }

        void ShowPage()
        {
            posted = false;
            RemoveAllViews();
            if (adapter == null || adapter.ItemCount == 0)
            {
                return;
            }
            current = System.Math.Min(current, adapter.ItemCount - 1);
            if (adapter is FragmentStateAdapter pages)
            {
                pages.Show(this, current);
                return;
            }
            var holder = adapter.OnCreateViewHolder(this, adapter.GetItemViewType(current));
            adapter.OnBindViewHolder(holder, current);
            AddView(holder.ItemView);
        }

        public abstract class OnPageChangeCallback : Java.Lang.Object
        {
            public virtual void OnPageSelected(int position) { }
            public virtual void OnPageScrollStateChanged(int state) { }
        }
    }
}

namespace AndroidX.ViewPager2.Adapter
{
    using Fragment = global::AndroidX.Fragment.App.Fragment;
    using RecyclerView = global::AndroidX.RecyclerView.Widget.RecyclerView;

    public abstract class FragmentStateAdapter : RecyclerView.Adapter
    {
        readonly FragmentManager manager;
        readonly Dictionary<int, Fragment> pages = new Dictionary<int, Fragment>();

        protected FragmentStateAdapter(FragmentActivity activity)
        {
            manager = activity.SupportFragmentManager;
        }

        protected FragmentStateAdapter(Fragment fragment)
        {
            manager = fragment.ChildFragmentManager;
        }

        public abstract Fragment CreateFragment(int position);

        public sealed override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) => throw new System.NotSupportedException();
        public sealed override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => throw new System.NotSupportedException();

        // The current page's fragment is resumed and its view shown in the pager; the others are held at started.
        internal void Show(ViewGroup pager, int position)
        {
            foreach (var (p, f) in pages)
            {
                if (p != position && f.IsAdded)
                {
                    f.MaxState = Fragment.Started;
                    f.MoveTo(System.Math.Min(f.State, Fragment.Started));
                }
            }
            if (!pages.TryGetValue(position, out var page))
            {
                pages[position] = page = CreateFragment(position);
            }
            page.MaxState = Fragment.Resumed;
            if (!page.IsAdded)
            {
                page.Container = pager;
                manager.BeginTransaction().Add(page, "f" + position).CommitNowAllowingStateLoss();
            }
            else
            {
                manager.Dispatch();
            }
            if (page.View != null && page.View.Parent == null)
            {
                pager.AddView(page.View);
            }
        }
    }
}
