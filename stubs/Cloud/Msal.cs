// Stand-in for Microsoft.Identity.Client (MSAL, Android): sign-in through the device browser and the msal<client id>://auth redirect; accounts and tokens in files/.msal.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using StandIn.Cloud;

namespace Microsoft.Identity.Client
{
    public interface IAccount
    {
        string Username { get; }
    }

    public interface IMsalHttpClientFactory
    {
        HttpClient GetHttpClient();
    }

    public interface IPublicClientApplication
    {
        Task<IEnumerable<IAccount>> GetAccountsAsync();
        AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);
        AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes);
        Task RemoveAsync(IAccount account);
    }

    public class MsalException : Exception
    {
        public MsalException(string errorCode, string errorMessage) : base(errorMessage)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }

    public class MsalClientException : MsalException
    {
        public MsalClientException(string errorCode, string errorMessage) : base(errorCode, errorMessage)
        {
        }
    }

    public class MsalUiRequiredException : MsalException
    {
        public MsalUiRequiredException(string errorCode, string errorMessage) : base(errorCode, errorMessage)
        {
        }
    }

    public class AuthenticationResult
    {
        internal AuthenticationResult(MsalAccount account)
        {
            AccessToken = account.AccessToken;
            Account = account;
        }

        public string AccessToken { get; }
        public IAccount Account { get; }
        // the consumer (personal Microsoft account) tenant
        public string TenantId => "9188040d-6c67-4c5b-b112-36a304b66dad";
    }

    public class PublicClientApplicationBuilder
    {
        readonly string clientId;

        PublicClientApplicationBuilder(string clientId)
        {
            this.clientId = clientId;
        }

        public static PublicClientApplicationBuilder Create(string clientId)
        {
            return new PublicClientApplicationBuilder(clientId);
        }

        public PublicClientApplicationBuilder WithHttpClientFactory(IMsalHttpClientFactory httpClientFactory)
        {
            return this;
        }

        public IPublicClientApplication Build()
        {
            return new PublicClientApplication(clientId);
        }
    }

    internal class MsalAccount : IAccount
    {
        public string Username { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    internal class PublicClientApplication : IPublicClientApplication
    {
        internal readonly string ClientId;

        internal PublicClientApplication(string clientId)
        {
            ClientId = clientId;
        }

        static string CacheFile => Path.Combine(Application.Context.FilesDir.AbsolutePath, ".msal.json");

        internal static List<MsalAccount> Load()
        {
            lock (CloudStore.Gate)
            {
                return CloudStore.Read<List<MsalAccount>>(CacheFile);
            }
        }

        internal static void Save(MsalAccount account, bool remove = false)
        {
            lock (CloudStore.Gate)
            {
                List<MsalAccount> accounts = CloudStore.Read<List<MsalAccount>>(CacheFile);
                accounts.RemoveAll(a => a.Username == account.Username);
                if (!remove)
                    accounts.Add(account);
                CloudStore.Write(CacheFile, accounts);
            }
        }

        public Task<IEnumerable<IAccount>> GetAccountsAsync()
        {
            return Task.FromResult<IEnumerable<IAccount>>(Load());
        }

        public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account)
        {
            return new AcquireTokenSilentParameterBuilder(account);
        }

        public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes)
        {
            return new AcquireTokenInteractiveParameterBuilder(this, scopes);
        }

        public Task RemoveAsync(IAccount account)
        {
            Save(new MsalAccount { Username = account.Username }, true);
            return Task.CompletedTask;
        }
    }

    public class AcquireTokenSilentParameterBuilder
    {
        readonly IAccount account;
        bool forceRefresh;

        internal AcquireTokenSilentParameterBuilder(IAccount account)
        {
            this.account = account;
        }

        public AcquireTokenSilentParameterBuilder WithForceRefresh(bool forceRefresh)
        {
            this.forceRefresh = forceRefresh;
            return this;
        }

        public async Task<AuthenticationResult> ExecuteAsync()
        {
            MsalAccount cached = PublicClientApplication.Load().FirstOrDefault(a => a.Username == account?.Username);
            if (cached == null)
                throw new MsalUiRequiredException("user_null", "No account or login hint was passed to the AcquireTokenSilent call.");
            if (forceRefresh)
            {
                // redeem the refresh token at the stand-in sign-in service
                if (await Task.Run(() => CloudStore.UserOf("onedrive", cached.RefreshToken)) != cached.Username)
                    throw new MsalUiRequiredException("invalid_grant", "The refresh token is not valid. Sign in again.");
                cached.AccessToken = CloudStore.Issue("onedrive", cached.Username);
                PublicClientApplication.Save(cached);
            }
            return new AuthenticationResult(cached);
        }
    }

    public class AcquireTokenInteractiveParameterBuilder
    {
        readonly PublicClientApplication application;
        readonly IEnumerable<string> scopes;
        Activity parent;

        internal AcquireTokenInteractiveParameterBuilder(PublicClientApplication application, IEnumerable<string> scopes)
        {
            this.application = application;
            this.scopes = scopes;
        }

        public AcquireTokenInteractiveParameterBuilder WithParentActivityOrWindow(Activity activity)
        {
            parent = activity;
            return this;
        }

        public async Task<AuthenticationResult> ExecuteAsync()
        {
            if (parent == null)
                throw new MsalClientException("activity_required", "A calling activity is needed for interactive sign-in (WithParentActivityOrWindow).");
            string redirectUri = "msal" + application.ClientId + "://auth";
            Uri redirect = await AuthenticationActivity.Start(parent, "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?client_id="
                + Uri.EscapeDataString(application.ClientId) + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&scope=" + Uri.EscapeDataString(string.Join(" ", scopes.Concat(new[] { "openid", "profile", "offline_access" }))));
            if (!string.Equals(redirect.GetLeftPart(UriPartial.Authority).TrimEnd('/'), redirectUri, StringComparison.OrdinalIgnoreCase))
                throw new MsalClientException("redirect_uri_mismatch", $"The redirect {redirect} does not match the redirect URI {redirectUri}.");
            Dictionary<string, string> query = redirect.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
            if (query.TryGetValue("error", out string error))
                throw new MsalClientException(error, query.GetValueOrDefault("error_description") ?? error);
            // the stand-in sign-in page answers with the user who signed in
            string user = query.GetValueOrDefault("code") ?? query.GetValueOrDefault("user");
            if (string.IsNullOrEmpty(user))
                throw new MsalClientException("authentication_failed", "The redirect carries no authorization code.");
            MsalAccount account = await Task.Run(() => new MsalAccount { Username = user, AccessToken = CloudStore.Issue("onedrive", user), RefreshToken = CloudStore.Issue("onedrive", user) });
            PublicClientApplication.Save(account);
            return new AuthenticationResult(account);
        }
    }

    // MSAL's own activity between the app and the browser: opens the browser; resumed without a redirect = cancelled.
    [Activity]
    public class AuthenticationActivity : Activity
    {
        const int RequestCode = 1001;
        const string FinalUrl = "com.microsoft.identity.client.finalUrl";
        static TaskCompletionSource<Uri> pending;
        static AuthenticationActivity current;
        bool browserStarted;

        internal static Task<Uri> Start(Activity parent, string authorizeUrl)
        {
            pending?.TrySetException(new MsalClientException("authentication_canceled", "User canceled authentication."));
            pending = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
            Intent intent = new Intent(parent, typeof(AuthenticationActivity));
            intent.PutExtra("url", authorizeUrl);
            parent.StartActivityForResult(intent, RequestCode);
            return pending.Task;
        }

        protected override void OnResume()
        {
            base.OnResume();
            current = this;
            if (!browserStarted)
            {
                browserStarted = true;
                StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(Intent.GetStringExtra("url"))));
            }
            else
            {
                // back from the browser; a redirect being delivered (open msal...://auth) completes the request first
                SynchronizationContext.Current.Post(_ => Complete(null), null);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Complete(null);
        }

        // redirect == null: the browser was closed without signing in
        internal static void Complete(Uri redirect)
        {
            TaskCompletionSource<Uri> request = pending;
            if (request == null || request.Task.IsCompleted)
                return;
            if (redirect == null)
                request.TrySetException(new MsalClientException("authentication_canceled", "User canceled authentication."));
            else
                request.TrySetResult(redirect);
            AuthenticationActivity activity = current;
            current = null;
            if (activity != null && !activity.IsFinishing)
            {
                Intent data = new Intent();
                data.PutExtra(FinalUrl, redirect?.ToString());
                activity.SetResult(redirect == null ? Result.Canceled : Result.Ok, data);
                activity.Finish();
            }
        }

        internal static void Continue(int requestCode, Intent data)
        {
            if (requestCode == RequestCode && data?.GetStringExtra(FinalUrl) is string url)
                Complete(new Uri(url));
        }
    }

    // The app subclasses it with an IntentFilter for its msal<client id>://auth redirect.
    public class BrowserTabActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Finish();
            AuthenticationActivity.Complete(new Uri(Intent.Data.ToString()));
        }
    }

    public static class AuthenticationContinuationHelper
    {
        public static void SetAuthenticationContinuationEventArgs(int requestCode, Result resultCode, Intent data)
        {
            AuthenticationActivity.Continue(requestCode, data);
        }
    }
}
