namespace SubTotal
{
    public enum InvoiceState
    {
        Draft,
        Sent,
        Paid,
        Due,
        Uncollectible
    }
}
