namespace SubTotal
{
    public enum ListGrouping
    {
        NoGrouping = 0,
        ByWeek,
        ByMonth,
        ByYear,
        ByClient,
        ByInvoiceStatus
    }
}
