/*
 * Declares an exported activity, based on MSAL's BrowserTabActivity, that Android opens for
 * browser view links matching the declared scheme and auth host.
 */
using Android.App;
using Android.Content;
using Microsoft.Identity.Client;

namespace SubTotal
{
    [Activity(Exported = true)]
    [IntentFilter(new[] { Intent.ActionView },
                Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
                DataHost = "auth",
                DataScheme = "msal00000000-0000-0000-0000-000000000000")]
    public class MsalActivity : BrowserTabActivity
    {
    }
}
