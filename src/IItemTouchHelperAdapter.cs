namespace SubTotal
{
    public interface IItemTouchHelperAdapter
    {
        void OnItemMove(int fromPosition, int toPosition);
    }
}
