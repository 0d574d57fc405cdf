using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Browser.CustomTabs;
using Xamarin.Essentials;

namespace MeltaRo
{
    public static class UnifiedAuth
    {
        // Opens the browser at uri; completes with the redirect to callbackUrl, or TaskCanceledException when the user comes back without one.
        public static Task<Uri> AuthenticateAsync(Uri uri, string callbackUrl)
        {
            return AuthorizationManagementActivity.StartAsync(uri, callbackUrl);
        }
    }

    [Activity(ConfigurationChanges = Tools.HandledChanges)]
    public class AuthorizationManagementActivity : Activity
    {
        static TaskCompletionSource<Uri> tcs;
        static string callbackUrl;
        bool browserOpened;

        internal static Task<Uri> StartAsync(Uri uri, string callback)
        {
            tcs?.TrySetCanceled();
            tcs = new TaskCompletionSource<Uri>();
            callbackUrl = callback;
            var activity = Platform.CurrentActivity;
            Tools.RunOnUiThread(() => activity.StartActivity(new Intent(activity, typeof(AuthorizationManagementActivity)).PutExtra("uri", uri.AbsoluteUri)));
            return tcs.Task;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var uri = Intent.GetStringExtra("uri");
            if (uri == null)
            {
                Finish();
                return;
            }
            new CustomTabsIntent.Builder().Build().LaunchUrl(this, Android.Net.Uri.Parse(uri));
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (browserOpened)
            {
                // back from the browser: with the redirect (already completed) or without one
                tcs?.TrySetCanceled();
                Finish();
            }
            browserOpened = true;
        }

        public static void OnCallback(Activity activity, Intent intent)
        {
            var data = intent.Data?.ToString();
            if (data != null && callbackUrl != null && data.StartsWith(callbackUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                tcs?.TrySetResult(new Uri(data));
            }
            activity.StartActivity(new Intent(activity, typeof(AuthorizationManagementActivity)).SetFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop));
            activity.Finish();
        }
    }
}
