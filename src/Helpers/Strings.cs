namespace SubTotal
{
    public static class InstallationFiles
    {
        public const string GoogleIdSuffix = ".apps.googleusercontent.com";
    }

    public static class Strings
    {
        public const string App_Name = "SubTotal";
    }
}
