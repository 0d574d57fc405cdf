using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
#if __IOS__
using AuthenticationServices;
#endif
#if __ANDROID__
using AndroidX.Browser.CustomTabs;
#endif
using Newtonsoft.Json;
using Xmls = Xamarin.Essentials;
using Dropbox.Api;
using Dropbox.Api.Files;
using System.Net.Http;
using Dropbox.Api.Users;
using System.Net;
using Dropbox.Api.Stone;
using SQLite;

namespace SubTotal
{
    public static class DropboxHelper
    {
        #region Constants
        public const string AppKey = "your-app-key";
        public const string CallbackUrl = "db-your-app-key://dropbox_callback/";
        private static string[] Scopes =
        {
            "account_info.read",
            "files.content.read",
            "files.content.write"
        };

        private static string FileName = string.Format("/data_v{0}.st", SyncManager.Version);

        private static string BackupFileName => string.Format("/backup_{0:yyyy-MM-dd}_v{1}.st", DateTime.Today, SyncManager.Version);
#endregion

#region Sync


        public static async Task<SyncResult> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, DropboxSyncStatus syncStatus = null, bool retry = false, bool rateLimitRetry = false)
        {
            string accessToken = await GetAccessToken(retry).ConfigureAwait(false);

            try
            {
            if (retry || accessToken == null)
            {
                if (feedbackHost.UI == null)
                {
                    return SyncResult.Failed;
                }

                PKCEOAuthFlow flow = new PKCEOAuthFlow();
                Uri uri = flow.GetAuthorizeUri(OAuthResponseType.Code, AppKey, CallbackUrl, tokenAccessType: TokenAccessType.Offline, scopeList: Scopes);

                try
                {
                    Uri res = await MeltaRo.UnifiedAuth.AuthenticateAsync(uri, CallbackUrl);
                    Xmls.WebAuthenticatorResult r = new Xmls.WebAuthenticatorResult(res);
                    string code = r.Get("code");
                    if (code != null)
                    {
                        OAuth2Response tokenReponse = await flow.ProcessCodeFlowAsync(code, AppKey, CallbackUrl, httpClient: MeltaRo.Tools.HttpClient);
                        accessToken = tokenReponse.AccessToken;
                        await Xmls.SecureStorage.SetAsync("Dropbox2", JsonConvert.SerializeObject(tokenReponse));
                    }
                    else
                    {
                        string error = r.Get("error");
                        if (error != null)
                        {
                            if (error == "access_denied")
                            {
                                throw new OperationCanceledException(MeltaRo.Tools.SYNC_USER_CANCEL_CODE);
                            }
                            else
                            {
                                throw new Exception(r.Get("error_description") ?? error);
                            }
                        }
                        else
                        {
                            throw new Exception("...");
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    throw new OperationCanceledException(MeltaRo.Tools.SYNC_USER_CANCEL_CODE);
                }
            }

                DropboxClientConfig dbconf = new DropboxClientConfig();
                HttpClientHandler httpClientHandler = new HttpClientHandler()
                {
#if __IOS__ || __ANDROID__ || MACCATALYST || WINDOWS_UWP
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
#else
                    UseContentCoding = true
#endif
                };
                dbconf.HttpClient = new HttpClient(httpClientHandler);

                using (DropboxClient dbx = new DropboxClient(accessToken, dbconf))
                {
                    if (Settings.CloudUser == null)
                    {
                        FullAccount account = await dbx.Users.GetCurrentAccountAsync();
                        SyncManager.TrySetCloudUser(feedbackHost, account.Email);
                    }

                    DropboxSyncStatus dbss = syncStatus ?? await GetSyncStatus(dbx);

                    if (syncAction != SyncAction.Download && (syncAction == SyncAction.Upload || dbss.SyncAction == SyncAction.Upload))
                    {
                        if (!merge && dbss.RemoteFile != null && ((DateTimeOffset)dbss.RemoteFile.AsFile.ClientModified - Settings.SyncedTimestampCloud_Dropbox).Duration() > TimeSpan.FromSeconds(2))
                        {
                            return await Sync(feedbackHost, SyncAction.Download, true, dbss).ConfigureAwait(false);
                        }

                        byte[] dbData = DatabaseHelper.GetCompressedDatabaseData();

                        if (!merge && feedbackHost.ShowSizeWarning && SyncManager.ShowSizeWarning(dbss.RemoteFileSize, dbData.Length))
                        {
                            SyncAction action = await SyncManager.ShowUploadWarning(feedbackHost);

                            if (action == SyncAction.Download)
                            {
                                return await Sync(feedbackHost, SyncAction.Download, false, dbss).ConfigureAwait(false);
                            }
                            else if (action == SyncAction.None)
                            {
                                return SyncResult.NoData;
                            }
                        }

                        using (MemoryStream dbStream = new MemoryStream(dbData))
                        using (MemoryStream backupStream = new MemoryStream(dbData))
                        {
                            await Task.WhenAll(
                                dbx.Files.UploadAsync(FileName, WriteMode.Overwrite.Instance, false, dbss.DbLastWriteTime - dbss.TimeDiff, false, null, false, dbStream),
                                dbx.Files.UploadAsync(BackupFileName, WriteMode.Overwrite.Instance, false, null, false, null, false, backupStream)
                            );

                            Settings.SyncedTimestamp_Dropbox = dbss.DbLastWriteTime;
                            Settings.SyncedTimestampCloud_Dropbox = dbss.DbLastWriteTime - dbss.TimeDiff;

                            feedbackHost.UploadFinished(merge);

                            return SyncResult.NewData;
                        }
                    }
                    else if (syncAction == SyncAction.Download || dbss.SyncAction == SyncAction.Download)
                    {
                        merge = merge || ((DateTimeOffset)dbss.DbLastWriteTime - Settings.SyncedTimestamp_Dropbox).Duration() > TimeSpan.FromSeconds(2);

                        using (IDownloadResponse<FileMetadata> response = await dbx.Files.DownloadAsync(FileName))
                        {
                            byte[] dbData = await response.GetContentAsByteArrayAsync();

                            if (feedbackHost.ShowSizeWarning && !merge && SyncManager.ShowSizeWarning(DatabaseHelper.GetCompressedDatabaseData().Length, dbData.Length))
                            {
                                SyncAction action = await SyncManager.ShowDownloadWarning(feedbackHost);

                                if (action == SyncAction.Upload)
                                {
                                    return await Sync(feedbackHost, SyncAction.Upload, false, dbss).ConfigureAwait(false);
                                }
                                else if (action == SyncAction.None)
                                {
                                    return SyncResult.NoData;
                                }
                            }

                            merge = DatabaseHelper.ApplyNewDatabase(new MemoryStream(dbData), merge);

                            if (merge)
                            {
                                dbss.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
                                return await Sync(feedbackHost, SyncAction.Upload, true, dbss).ConfigureAwait(false);
                            }
                            else
                            {
                                Settings.SyncedTimestamp_Dropbox = File.GetLastWriteTimeUtc(App.DatabasePath);
                                Settings.SyncedTimestampCloud_Dropbox = (DateTimeOffset)dbss.RemoteFile.AsFile.ClientModified;

                                feedbackHost.DownloadFinished();

                                return SyncResult.NewData;
                            }
                        }
                    }
                    else
                    {
                        feedbackHost.NoActionFinished();
                        return SyncResult.NoData;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message == MeltaRo.Tools.SYNC_USER_CANCEL_CODE)
                {
                    Settings.SyncMode = SyncMode.Disabled;
                    return SyncResult.Failed;
                }
#if __ANDROID__
                else if (ex is SQLiteException sqlex && sqlex.Result == SQLite3.Result.SchemaChngd)
                {
                    SyncManager.ShowSyncErrorPopup(feedbackHost, sqlex.Message, sendToUpdatePage: true);
                    return SyncResult.Failed;
                }
#endif
                if (!retry && ex is AuthException ax && ((ax.ErrorResponse?.IsInvalidAccessToken ?? false) || (ax.ErrorResponse?.IsExpiredAccessToken ?? false)))
                {
                    await ClearCachedAuthTokenAsync();
                    Settings.CloudUser = null;

                    return await Sync(feedbackHost, syncAction, merge, null, true);
                }
                else if (!rateLimitRetry && ex is RateLimitException rx)
                {
                    await Task.Delay(TimeSpan.FromSeconds(rx.RetryAfter));
                    return await Sync(feedbackHost, syncAction, merge, syncStatus, retry, true).ConfigureAwait(false);
                }
                else if (ex is ApiException<UploadError> dx && (dx.ErrorResponse?.AsPath?.Value?.Reason?.IsInsufficientSpace ?? false))
                {
                    SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
                    return SyncResult.Failed;
                }

                if (MeltaRo.Tools.IsSyncInternetProblem(ex))
                {
                    SyncManager.ShowInternetConnectionDialog(feedbackHost, ex);
                    return SyncResult.Failed;
                }

                SyncManager.SendMailDialog(feedbackHost, ex);
                return SyncResult.Failed;
            }
        }

        private static async Task<string> GetAccessToken(bool forceRefreshToken)
        {
            string tokenData = await Xmls.SecureStorage.GetAsync("Dropbox2").ConfigureAwait(false);

            if (tokenData != null)
            {
                DropboxOAuthReponse oAuthReponse = JsonConvert.DeserializeObject<DropboxOAuthReponse>(tokenData);

                if (forceRefreshToken || oAuthReponse.ExpiresAt < DateTime.Now.AddMinutes(5))
                {
                    try
                    {
                        string uri = "https://api.dropbox.com/oauth2/token?grant_type=refresh_token&refresh_token=" + oAuthReponse.RefreshToken;
                        HttpResponseMessage responseMessage = await MeltaRo.Tools.HttpClient.PostAsync(uri, new FormUrlEncodedContent(new Dictionary<string, string>()
                        {
                            ["grant_type"] = "refresh_token",
                            ["client_id"] = AppKey,
                            ["refresh_token"] = oAuthReponse.RefreshToken
                        })).ConfigureAwait(false);

                        string responseString = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
                        DropboxRefreshTokenReponse tokenResponse = JsonConvert.DeserializeObject<DropboxRefreshTokenReponse>(responseString);

                        oAuthReponse.AccessToken = tokenResponse.access_token;
                        oAuthReponse.ExpiresAt = DateTime.Now.AddSeconds(tokenResponse.expires_in);

                        await Xmls.SecureStorage.SetAsync("Dropbox2", JsonConvert.SerializeObject(oAuthReponse)).ConfigureAwait(false);
                    }
                    catch { }
                }
                return oAuthReponse.AccessToken;
            }
            return null;
        }

        public static async Task<bool> CanClearCachedAuthTokenAsync()
        {
            return await GetAccessToken(false).ConfigureAwait(false) != null;
        }

        public static Task ClearCachedAuthTokenAsync()
        {
            Xmls.SecureStorage.Remove("Dropbox2");
            return Task.CompletedTask;
        }

        public class DropboxSyncStatus : SyncStatus
        {
            public Metadata RemoteFile { get; set; }
        }
#endregion

#region Helper
        private static async Task<DropboxSyncStatus> GetSyncStatus(DropboxClient dbx)
        {
            Task<Metadata> GetRemoteFileTask = GetRemoteFile(dbx);
            Task<TimeSpan> GetTimeDiffTask = SyncManager.GetTimeDifference();

            await Task.WhenAll(GetRemoteFileTask, GetTimeDiffTask).ConfigureAwait(false);

            Metadata file = GetRemoteFileTask.Result;
            TimeSpan timeDiff = GetTimeDiffTask.Result;
            DateTime localDatabaseWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
            long? remoteFileSize = (long?)file?.AsFile?.Size;

            SyncAction syncAction = SyncManager.GetSyncAction(timeDiff, localDatabaseWriteTime, file?.AsFile?.ClientModified, Settings.SyncedTimestamp_Dropbox, Settings.SyncedTimestampCloud_Dropbox, remoteFileSize);

            return new DropboxSyncStatus()
            {
                RemoteFile = file,
                DbLastWriteTime = localDatabaseWriteTime,
                SyncAction = syncAction,
                TimeDiff = timeDiff,
                RemoteFileSize = remoteFileSize
            };
        }

        private static async Task<Metadata> GetRemoteFile(DropboxClient dbx)
        {
            try
            {
                return await dbx.Files.GetMetadataAsync(FileName).ConfigureAwait(false);
            }
            catch (ApiException<GetMetadataError> e) when (e.ErrorResponse.IsPath && e.ErrorResponse.AsPath.Value.IsNotFound)
            {
                return null;
            }
        }
#endregion
    }
}
