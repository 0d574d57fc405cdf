using Android.App;
using Android.Content;
using Microsoft.Identity.Client;

namespace SubTotal
{
    [Activity(Exported = true)]
    [IntentFilter(new[] { Intent.ActionView },
                Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
                DataHost = "auth",
                DataScheme = "msalyour-client-id")]
    public class MsalActivity : BrowserTabActivity
    {
    }
}
