using SQLite;

namespace SubTotal
{
    [Preserve(AllMembers = true)]
    public class WebDavCredentials
    {
        public string URL { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
