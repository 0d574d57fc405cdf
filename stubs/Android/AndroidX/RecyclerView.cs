// Stand-in for AndroidX.RecyclerView (RecyclerView, adapters, layout managers, ItemTouchHelper): called members only; one view holder per item, no recycling, no rendering.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
    [Android.Runtime.Register("androidx.recyclerview.widget.RecyclerView")]
    public class RecyclerView : ViewGroup
    {
        Adapter adapter;
        LayoutManager layoutManager;
        internal readonly List<ViewHolder> Holders = new List<ViewHolder>();
        internal ItemTouchHelper TouchHelper;

        public RecyclerView(Context context) : base(context) { }
        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public bool HasFixedSize { get; set; }

        public void SetAdapter(Adapter value)
        {
            adapter?.Views.Remove(this);
            Clear();
            adapter = value;
            adapter?.Views.Add(this);
            Changed(null, 0, 0);
        }

        public Adapter GetAdapter() => adapter;

        public void SetLayoutManager(LayoutManager value)
        {
            layoutManager = value;
            Changed(null, 0, 0);
        }

        public void SmoothScrollToPosition(int position) { }

        void Clear()
        {
            foreach (var h in Holders)
            {
                adapter.OnViewRecycled(h);
                RemoveView(h.ItemView);
            }
            Holders.Clear();
        }

        ViewHolder Create(int position)
        {
            var h = adapter.OnCreateViewHolder(this, adapter.GetItemViewType(position));
            h.ItemViewType = adapter.GetItemViewType(position);
            return h;
        }

        // Applies an adapter notification: kind null = data set changed, else "insert", "remove", "change", "move".
        internal void Changed(string kind, int start, int count, int to = 0)
        {
            if (adapter == null)
            {
                return;
            }
            if (layoutManager == null)
            {
                Log.Warn("RecyclerView", "No layout manager attached; skipping layout");
                return;
            }
            if (kind == null || Holders.Count == 0 && kind != "insert")
            {
                Clear();
                kind = "insert";
                start = 0;
                count = adapter.ItemCount;
            }
            if (kind == "remove")
            {
                for (int i = 0; i < count; i++)
                {
                    adapter.OnViewRecycled(Holders[start]);
                    RemoveView(Holders[start].ItemView);
                    Holders.RemoveAt(start);
                }
            }
            else if (kind == "move")
            {
                var h = Holders[start];
                Holders.RemoveAt(start);
                Holders.Insert(to, h);
                RemoveView(h.ItemView);
                AddView(h.ItemView, to);
            }
            else
            {
                for (int p = start; p < start + count; p++)
                {
                    if (kind == "insert")
                    {
                        Holders.Insert(p, null);
                    }
                    else if (Holders[p].ItemViewType == adapter.GetItemViewType(p))
                    {
                        Renumber();
                        adapter.OnBindViewHolder(Holders[p], p);
                        continue;
                    }
                    else
                    {
                        adapter.OnViewRecycled(Holders[p]);
                        RemoveView(Holders[p].ItemView);
                    }
                    var h = Holders[p] = Create(p);
                    AddView(h.ItemView, p);
                    Renumber();
                    adapter.OnBindViewHolder(h, p);
                }
            }
            Renumber();
        }

        void Renumber()
        {
            for (int i = 0; i < Holders.Count; i++)
            {
                if (Holders[i] != null)
                {
                    Holders[i].BindingAdapterPosition = i;
                }
            }
        }

        // app:layoutManager in the layout xml, as RecyclerView's constructor reads it.
        internal override void Inflated(StandIn.Attrs a)
        {
            base.Inflated(a);
            var name = a.Get("layoutManager");
            if (name != null)
            {
                layoutManager = new LinearLayoutManager(Context);
            }
        }

        internal bool DoDrag(int from, int to)
        {
            if (TouchHelper == null)
            {
                return false;
            }
            TouchHelper.Drag(from, to);
            return true;
        }

        internal override int RowCount => Holders.Count;
        internal override View RowView(int row) => row >= 0 && row < Holders.Count ? Holders[row].ItemView : null;

        internal override string DescribeSelf() => Label(Holders.Count + " rows");

        internal override void DescribeChildren(StandIn.Screen s)
        {
            for (int i = 0; i < Holders.Count; i++)
            {
                s.Row(i, Holders[i].ItemView);
            }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Views = new List<RecyclerView>();

            public abstract int ItemCount { get; }
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public virtual int GetItemViewType(int position) => 0;
            public virtual void OnViewRecycled(Java.Lang.Object holder) { }

            void Notify(string kind, int start, int count, int to = 0)
            {
                foreach (var v in Views.ToArray())
                {
                    v.Changed(kind, start, count, to);
                }
                Changed?.Invoke(this, EventArgs.Empty);
            }

            internal event EventHandler Changed;

            public void NotifyDataSetChanged() => Notify(null, 0, 0);
            public void NotifyItemInserted(int position) => Notify("insert", position, 1);
            public void NotifyItemRangeInserted(int start, int count) => Notify("insert", start, count);
            public void NotifyItemRemoved(int position) => Notify("remove", position, 1);
            public void NotifyItemRangeRemoved(int start, int count) => Notify("remove", start, count);
            public void NotifyItemChanged(int position) => Notify("change", position, 1);
            public void NotifyItemRangeChanged(int start, int count) => Notify("change", start, count);
            public void NotifyItemMoved(int from, int to) => Notify("move", from, 1, to);
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView)
            {
                ItemView = itemView ?? throw new ArgumentException("itemView may not be null");
            }

            public View ItemView { get; }
            public int BindingAdapterPosition { get; internal set; } = -1;
            public int ItemViewType { get; internal set; }
        }

        public abstract class LayoutManager : Java.Lang.Object { }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public LinearLayoutManager(Context context) { }
    }

    public class ItemTouchHelper : Java.Lang.Object
    {
        public const int Up = 1, Down = 2;
        readonly Callback callback;
        RecyclerView recyclerView;

        public ItemTouchHelper(Callback callback)
        {
            this.callback = callback;
        }

        public void AttachToRecyclerView(RecyclerView view)
        {
            if (recyclerView != null)
            {
                recyclerView.TouchHelper = null;
            }
            recyclerView = view;
            if (view != null)
            {
                view.TouchHelper = this;
            }
        }

        // A long press on row `from` held and moved over the rows up to `to`, then released ("drag <id> <from> <to>").
        internal void Drag(int from, int to)
        {
            var rv = recyclerView;
            if (!callback.IsLongPressDragEnabled)
            {
                throw new StandIn.CommandException("the rows cannot be dragged (no long-press drag)");
            }
            if (from < 0 || from >= rv.Holders.Count || to < 0 || to >= rv.Holders.Count)
            {
                throw new StandIn.CommandException("no row " + (from < 0 || from >= rv.Holders.Count ? from : to));
            }
            var holder = rv.Holders[from];
            int flags = callback.GetMovementFlags(rv, holder) >> 16;
            if (from != to && (flags & (to < from ? Up : Down)) == 0)
            {
                throw new StandIn.CommandException("row " + from + " cannot be dragged " + (to < from ? "up" : "down"));
            }
            for (int n = Math.Abs(to - from); n > 0 && holder.BindingAdapterPosition != to; n--)
            {
                int pos = holder.BindingAdapterPosition, next = pos + Math.Sign(to - pos);
                if (pos < 0 || next < 0 || next >= rv.Holders.Count)
                {
                    break;
                }
                callback.OnMove(rv, holder, rv.Holders[next]);
            }
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual bool IsLongPressDragEnabled => true;
            public virtual bool IsItemViewSwipeEnabled => true;
            public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);
            public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
            public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);
            public static int MakeMovementFlags(int dragFlags, int swipeFlags) => dragFlags << 16 | swipeFlags << 8 | (swipeFlags | dragFlags);
        }
    }
}
