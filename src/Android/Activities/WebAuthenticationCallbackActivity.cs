/*
 * Receives browser redirects for three custom URL schemes in one exported activity and passes each
 * incoming intent to the MeltaRo AuthorizationManagementActivity callback.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace SubTotal
{
    /// <summary>
    /// Each filter matches browsable VIEW intents by scheme alone, with no host or path, so any
    /// link using one of these schemes opens this activity.
    /// </summary>
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "db-your-app-key")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "com.googleusercontent.apps.your-client-id")]
    [IntentFilter(new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable },
        DataScheme = "cloudkit-icloud.zenvafen.grandtotal")]
    [Activity(NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, Exported = true)]
    public class WebAuthenticationCallbackActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The launching intent carries the redirect URI, and NoHistory keeps the activity off
            // the back stack once the user moves away.
            MeltaRo.AuthorizationManagementActivity.OnCallback(this, Intent);
        }
    }
}
