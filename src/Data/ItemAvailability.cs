namespace SubTotal
{
    public enum ItemAvailability
    {
        Always = 0,
        Never = 1,
        OptionalOrMultiple = 2
    }
}
