/*
 * Lets list items be reordered by long-press dragging up or down, with swiping turned off. Each
 * step of a drag is passed to the adapter as a move from one position to another.
 */
using AndroidX.RecyclerView.Widget;

namespace SubTotal
{
	public class SimpleItemTouchHelperCallback : ItemTouchHelper.Callback
	{
		private IItemTouchHelperAdapter adapter;

		public SimpleItemTouchHelperCallback(IItemTouchHelperAdapter adapter)
		{
			this.adapter = adapter;
		}

		public override bool IsLongPressDragEnabled => true;
		public override bool IsItemViewSwipeEnabled => false;

		public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
		{
			int dragFlags = ItemTouchHelper.Up | ItemTouchHelper.Down;
			int swipeFlags = 0;
			return MakeMovementFlags(dragFlags, swipeFlags);
		}

		public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
		{
			adapter.OnItemMove(viewHolder.BindingAdapterPosition, target.BindingAdapterPosition);
			// Returning true tells ItemTouchHelper the move happened, so the drag continues from
			// the new position.
			return true;
		}

		public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
		{
			// No swiping action needed
		}
	}
}
