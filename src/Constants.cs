namespace SubTotal
{
    public static class Constants
    {
        public const string DATABASE_FILENAME = "SubTotal.st";
    }
}
