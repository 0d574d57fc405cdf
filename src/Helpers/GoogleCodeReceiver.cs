/*
 * Runs Google OAuth sign-in for the Google auth library and routes Google API HTTP traffic through
 * the app's shared handler. GoogleCodeReceiver opens the authorization URL with
 * MeltaRo.UnifiedAuth on the main thread and turns the redirect's query values into either an
 * authorization code or an exception. GoogleHttpClientFactory makes every Google API client use
 * Tools.HttpMessageHandler. The exception messages Tools.SYNC_NO_UI_CODE and
 * Tools.SYNC_USER_CANCEL_CODE are what the sync code matches on to tell a missing UI and a user
 * cancel apart from other failures.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using MeltaRo;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace SubTotal
{
    // https://stackoverflow.com/questions/45875080/why-google-driveapi-and-oauth-doesnt-open-a-webview
    public class GoogleCodeReceiver : ICodeReceiver {
        private string clientId;
        /// <summary>
        /// Only checked for null before sign-in; nothing else reads it here.
        /// </summary>
        private object uihost;

        public string RedirectUri {
            get {
                // For a clientId of "abc" this gives
                // "com.googleusercontent.apps.abc:/oauth2redirect", the same value handed to the
                // authenticator as its callback.
                return "com.googleusercontent.apps." + clientId + ":/oauth2redirect";
            }
        }

        public GoogleCodeReceiver (string clientId, object uihost) {
            this.clientId = clientId;
            this.uihost = uihost;
        }

        public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync (AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken) {
            if (uihost == null) {
                throw new Exception(Tools.SYNC_NO_UI_CODE);
            }
            try {
                // Sign-in shows UI, so it is started on the main thread; the result is wrapped in
                // WebAuthenticatorResult so the redirect's values can be read with Get.
                var authResult = new WebAuthenticatorResult(await MainThread.InvokeOnMainThreadAsync(() => MeltaRo.UnifiedAuth.AuthenticateAsync(url.Build(), RedirectUri)).ConfigureAwait(false));
                string code = authResult.Get("code");
                if (code != null) {
                    return new AuthorizationCodeResponseUrl { Code = code };
                } else {
                    string error = authResult.Get("error");
                    if (error != null) {
                        // A denied consent becomes the user-cancel code. Any other error uses
                        // error_description when present, otherwise the raw error value.
                        if (error == "access_denied") throw new OperationCanceledException(Tools.SYNC_USER_CANCEL_CODE);
                        else throw new Exception(authResult.Get("error_description") ?? error);
                    }
                }
            } catch (TaskCanceledException) {
                // A cancelled authentication task is reported as a user cancel as well.
                throw new OperationCanceledException(Tools.SYNC_USER_CANCEL_CODE);
            }

            // Reached only when the redirect has neither a code nor an error.
            throw new Exception("...");
        }
    }

    // https://stackoverflow.com/questions/55384292/issue-with-xamarin-and-google-drive-api-oauth-2-0-authentication
    public class GoogleHttpClientFactory : Google.Apis.Http.HttpClientFactory {
        protected override System.Net.Http.HttpMessageHandler CreateHandler (Google.Apis.Http.CreateHttpClientArgs args) {
            // Every created client shares this one handler instance instead of getting a new one.
            return Tools.HttpMessageHandler;
        }
    }
}
