/*
 * Syncs the local database with one file in the app folder of the signed-in user's OneDrive,
 * through MSAL sign-in and the Microsoft Graph client. Sync signs in silently if it can,
 * interactively if not. It then gets or reuses a sync status, the remote file plus clock
 * difference, to choose upload, download or nothing. It calls itself again to chain a download,
 * merge and upload, to follow a choice in a size warning, or to retry after an auth error. The two
 * Settings timestamps written after each transfer are what the next status check compares against.
 */
using Android.App;
using Google.Android.Material.Snackbar;
using GuerrillaNtp;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using MeltaRo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace SubTotal
{
    public static class OneDriveHelper
    {
        public class OneDriveSyncStatus : SyncStatus
        {
            /// <summary>
            /// Null when the remote data file does not exist. The upload branch then skips its
            /// conflict check.
            /// </summary>
            public DriveItem RemoteFile { get; set; }
        }

        public const string ClientId = "00000000-0000-0000-0000-000000000000";

        static string[] Scopes = { "Files.ReadWrite.AppFolder" };

        /// <summary>
        /// Built once from SyncManager.Version, so databases of different versions use separate
        /// remote files.
        /// </summary>
        static string FileName = $"data_v{SyncManager.Version}.st";


        /// <summary>
        /// Only the date and version vary, so all uploads on one day go to the same backup path.
        /// </summary>
        static string BackupFileName
        {
            get
            {
                return $"backup_{DateTime.Today:yyyy-MM-dd}_v{SyncManager.Version}.st";
            }
        }


        /// <summary>
        /// Recursive calls pass syncStatus on, so the remote file and time difference are fetched
        /// once per user action. isRetry keeps the expired-token retry to a single extra attempt.
        /// </summary>
        public static async Task<SyncResult> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, OneDriveSyncStatus syncStatus = null, bool isRetry = false)
        {
            AuthenticationResult authResult = null;
            try
            {
                IPublicClientApplication clientApp = await GetClientApplicationAsync();
                IAccount firstAccount = (await clientApp.GetAccountsAsync()).FirstOrDefault();
                //silent login if an account is known
                if (firstAccount != null)
                {
                    try
                    {
                        // On a retry the cached token is force-refreshed, since it was just
                        // rejected by Graph.
                        authResult = await clientApp.AcquireTokenSilent(Scopes, firstAccount).WithForceRefresh(isRetry).ExecuteAsync();
                    }
                    catch (MsalUiRequiredException) when (feedbackHost.UI != null)
                    {
                    }
                }

                if (authResult == null)
                {
                    // Interactive login needs one of these activities as parent window. From
                    // anywhere else the sync fails quietly instead of prompting.
                    if (!(Platform.CurrentActivity is SettingsActivity || Platform.CurrentActivity is MainActivity))
                        return SyncResult.Failed;

                    feedbackHost.UI = Platform.CurrentActivity as AndroidX.Fragment.App.FragmentActivity;

                    //interactive login (required after logging out)
                    authResult = await clientApp.AcquireTokenInteractive(Scopes).WithParentActivityOrWindow(feedbackHost.UI).ExecuteAsync();
                }

                SyncManager.TrySetCloudUser(feedbackHost, authResult.Account.Username);

                GraphServiceClient graphClient = GetGraphClient(authResult.AccessToken);

                // An explicit syncAction overrides the status's choice in the checks below. Upload
                // wins over the status unless Download was asked for.
                OneDriveSyncStatus oneDriveSyncStatus = syncStatus ?? await GetSyncStatus(graphClient);
                if (syncAction != SyncAction.Download && (syncAction == SyncAction.Upload || oneDriveSyncStatus.SyncAction == SyncAction.Upload))
                {
                    // The remote file is taken as changed elsewhere if its timestamp is more than
                    // 2 seconds from the one saved at the last sync. For example, a stored
                    // 10:00:00 against a remote 10:03:00 gives a download with merge, which then
                    // uploads the merged result. merge is true on that second pass, so the check
                    // does not loop.
                    if (!merge && oneDriveSyncStatus.RemoteFile != null && oneDriveSyncStatus.RemoteFileSize is long size && size > 0
                            && (oneDriveSyncStatus.RemoteFile.FileSystemInfo.LastModifiedDateTime.Value - Settings.SyncedTimestampCloud_OneDrive).Duration() > TimeSpan.FromSeconds(2))
                        return await Sync(feedbackHost, syncAction: SyncAction.Download, merge: true, syncStatus: oneDriveSyncStatus);

                    byte[] zipped = DatabaseHelper.GetCompressedDatabaseData();
                    // Skipped while merging, since the upload then only pushes data that was just
                    // combined with the remote copy.
                    if (!merge && feedbackHost.ShowSizeWarning && SyncManager.ShowSizeWarning(oneDriveSyncStatus.RemoteFileSize, zipped.Length))
                    {
                        // A dialog result other than Download or None falls through and uploads
                        // anyway.
                        switch (await SyncManager.ShowUploadWarning(feedbackHost))
                        {
                            case SyncAction.Download:
                                return await Sync(feedbackHost, syncAction: SyncAction.Download, merge: false, syncStatus: oneDriveSyncStatus);
                            case SyncAction.None:
                                return SyncResult.NoData;
                        }
                    }
                    // Each upload needs its own stream, because both read from position 0 at the
                    // same time.
                    using (MemoryStream dbStream = new MemoryStream(zipped))
                    using (MemoryStream backupStream = new MemoryStream(zipped))
                    {
                        // The data file gets an explicit modified time; the backup keeps the
                        // server's own.
                        await Task.WhenAll(
                            UploadFile(graphClient, FileName, dbStream, new Microsoft.Graph.FileSystemInfo() { LastModifiedDateTime = oneDriveSyncStatus.DbLastWriteTime - oneDriveSyncStatus.TimeDiff }),
                            UploadFile(graphClient, BackupFileName, backupStream)
                        );
                        //upload remotefile modifieddatetime is off. So that modifieddatetime of uploaded file and local file will match.
                        Settings.SyncedTimestamp_OneDrive = oneDriveSyncStatus.DbLastWriteTime;
                        // With a local write at 10:00:05 and a TimeDiff of 5 seconds, the remote
                        // file is stamped 10:00:00. The same value is stored here, so the next
                        // status check sees no remote change.
                        Settings.SyncedTimestampCloud_OneDrive = oneDriveSyncStatus.DbLastWriteTime - oneDriveSyncStatus.TimeDiff;
                        feedbackHost.UploadFinished(merge);
                        return SyncResult.NewData;
                    }
                }
                else if (syncAction == SyncAction.Download || oneDriveSyncStatus.SyncAction == SyncAction.Download)
                {
                    // A local database changed more than 2 seconds after the last synced write
                    // means local edits would be lost by replacing it, so the download becomes a
                    // merge.
                    merge = merge || (oneDriveSyncStatus.DbLastWriteTime - Settings.SyncedTimestamp_OneDrive).Duration() > TimeSpan.FromSeconds(2);
                    // ResponseContentRead buffers the whole body before returning. That lets the
                    // size comparison below read zipped.Length.
                    using (Stream zipped = await Root(graphClient).ItemWithPath(FileName).Content.Request().GetAsync(System.Threading.CancellationToken.None, System.Net.Http.HttpCompletionOption.ResponseContentRead))
                    {
                        // Compares the current local compressed size with the downloaded size.
                        // Warnings are skipped when merging.
                        if (feedbackHost.ShowSizeWarning && !merge && SyncManager.ShowSizeWarning(DatabaseHelper.GetCompressedDatabaseData().Length, zipped.Length))
                        {
                            switch (await SyncManager.ShowDownloadWarning(feedbackHost))
                            {
                                case SyncAction.Upload:
                                    return await Sync(feedbackHost, syncAction: SyncAction.Upload, merge: false, syncStatus: oneDriveSyncStatus);
                                case SyncAction.None:
                                    return SyncResult.NoData;
                            }
                        }
                        // The assignment reuses merge to hold ApplyNewDatabase's result. When it
                        // is true the combined database differs from the remote one, and the new
                        // write time is uploaded with merge set.
                        if (merge = DatabaseHelper.ApplyNewDatabase(zipped, merge, false))
                        {
                            oneDriveSyncStatus.DbLastWriteTime = System.IO.File.GetLastWriteTimeUtc(App.DatabasePath);
                            return await Sync(feedbackHost, syncAction: SyncAction.Upload, merge: true, syncStatus: oneDriveSyncStatus);
                        }

                        // Both timestamps come after the database file is replaced, so the next
                        // status check sees both sides as in sync.
                        Settings.SyncedTimestamp_OneDrive = System.IO.File.GetLastWriteTimeUtc(App.DatabasePath);
                        Settings.SyncedTimestampCloud_OneDrive = (DateTimeOffset)oneDriveSyncStatus.RemoteFile.FileSystemInfo.LastModifiedDateTime;
                        feedbackHost.DownloadFinished();
                        return SyncResult.NewData;
                    }
                }

                feedbackHost.NoActionFinished();
                return SyncResult.NoData;

            }
            catch (Exception ex)
            {
                // A cancelled or denied sign-in, or a cancel from the user inside sync dialogs,
                // turns sync off rather than showing an error.
                if ((ex as MsalException)?.ErrorCode == "authentication_canceled" || (ex as MsalException)?.ErrorCode == "access_denied" || ex.Message == Tools.SYNC_USER_CANCEL_CODE)
                {
                    Settings.SyncMode = SyncMode.Disabled;
                    return SyncResult.Failed;
                }
                else if (ex is SQLite.SQLiteException e && e.Result == SQLite.SQLite3.Result.SchemaChngd)
                {
                    SyncManager.ShowSyncErrorPopup(feedbackHost, e.Message, true);
                    return SyncResult.Failed;
                }
                else if (!isRetry && (ex as ServiceException)?.IsMatch("InvalidAuthenticationToken") == true)
                {
                    //token expired while syncing. Reacquire and retry
                    return await Sync(feedbackHost, syncAction, merge, syncStatus, true);
                }
                else if ((ex as ServiceException)?.IsMatch(GraphErrorCode.QuotaExceeded.ToString()) == true)
                {
                    SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
                    return SyncResult.Failed;
                }
                else if ((authResult?.TenantId != null && authResult.TenantId != "9188040d-6c67-4c5b-b112-36a304b66dad")
                    && ex is ServiceException serviceException && Scopes[0] != "Files.ReadWrite.All" && serviceException.IsMatch(GraphErrorCode.AccessDenied.ToString()))
                {
                    //should only be triggered by folder shared with business account (readwrite.all)
                    Tools.LogEvent("adding readwrite.all scope");
                    Scopes[0] = "Files.ReadWrite.All";
                    return await Sync(feedbackHost);
                }
                else if ((ex as ServiceException)?.IsMatch(GraphErrorCode.AccessDenied.ToString()) == true)
                {
                    // Logs whether the account matched the business-tenant test above, then
                    // disables sync.
                    Tools.LogException(ex, new Dictionary<string, string>() { { "isOneDriveForBusiness", (authResult?.TenantId != null && authResult.TenantId != "9188040d-6c67-4c5b-b112-36a304b66dad").ToString() } });
                    SyncManager.ShowSyncErrorPopup(feedbackHost, "Unable to access OneDrive. Please make sure you have access to your OneDrive.");
                    Settings.SyncMode = SyncMode.Disabled;
                    return SyncResult.Failed;
                }
                else if (Tools.IsSyncInternetProblem(ex))
                {
                    SyncManager.ShowInternetConnectionDialog(feedbackHost, ex);
                    return SyncResult.Failed;
                }
                else
                {
                    // Any other error ends in the mail dialog with the exception.
                    SyncManager.SendMailDialog(feedbackHost, ex);
                    return SyncResult.Failed;
                }
            }
        }

        /// <summary>
        /// Sends the stream through a Graph upload session in chunks. fileSystemInfo, when given,
        /// sets the remote modified time when the session is created. An unsuccessful chunk asks
        /// the session for its status and then throws a ServiceException. Sync's catch then handles
        /// that ServiceException like any other.
        /// </summary>
        static async Task UploadFile(GraphServiceClient graphClient, string filePath, MemoryStream stream, Microsoft.Graph.FileSystemInfo fileSystemInfo = null)
        {
            try
            {
                //if modificationdate does not match upload date, last synced timestamp in settings is off. So ensure it matches
                UploadSession uploadSession = await Root(graphClient).ItemWithPath(filePath).CreateUploadSession(new DriveItemUploadableProperties() { FileSystemInfo = fileSystemInfo })
                    .Request().PostAsync().ConfigureAwait(false);

                // 320 KiB times 4 is 1,310,720 bytes, a multiple of the 320 KiB unit that Graph
                // upload sessions expect. A 3,000,000-byte database takes 3 requests.
                const int maxChunkSize = 320 * 1024 * 4;  // 1.2 MB per request
                // Reads from offset 0 of the stream.
                IUploadableStream uploadableStream = Converters.NewStreamProvider(stream).CreateStream(0, null);
                UploadStreamChunkBuilder streamChunkBuilder = new UploadStreamChunkBuilder(maxChunkSize);
                PreAuthenticatedChunkUploadProvider chunkUploadProvider = new PreAuthenticatedChunkUploadProvider(uploadSession, graphClient, uploadableStream);
                UploadChunkRequestBuilder fileUploadProviderChunkBuilder = chunkUploadProvider.CreateRequestBuilder(uploadableStream, streamChunkBuilder);

                // Loop until all the chunks of the upload of your file are uploaded
                while (uploadableStream.NextRange.From.HasValue && uploadableStream.NextRange.To.HasValue)
                {
                    // Each response carries the next range the server expects. The loop ends once
                    // NextRange no longer has both ends.
                    UploadChunkResponse uploadChunkFileResponse = await chunkUploadProvider.SendChunkRequestAsync(fileUploadProviderChunkBuilder);
                    if (uploadChunkFileResponse.UploadSucceeded)
                    {
                        uploadableStream.GetNextRange(uploadChunkFileResponse.NextExpectedRange);
                    }
                    else
                    {
                        await chunkUploadProvider.GetUploadStatusAsync<DriveItem>().ConfigureAwait(false);
                        throw new ServiceException(new Error() { Code = "generalException", Message = "Upload of " + filePath + " failed." });
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The access token is captured in the closure, so a client never refreshes it. A new token
        /// needs a new client, which Sync does on retry.
        /// </summary>
        public static GraphServiceClient GetGraphClient(string accessToken)
        {
            DelegateAuthenticationProvider delegateAuthProvider = new DelegateAuthenticationProvider((requestMessage) =>
            {
                requestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
                return Task.CompletedTask;
            });

            return new GraphServiceClient(delegateAuthProvider);
        }

        /// <summary>
        /// True when the MSAL cache holds at least one account.
        /// </summary>
        public static async Task<bool> CanClearCachedAuthTokenAsync()
        {
            return (await (await GetClientApplicationAsync().ConfigureAwait(false)).GetAccountsAsync().ConfigureAwait(false)).Any();
        }

        /// <summary>
        /// Removes only the first cached account. MSAL errors during removal are ignored, so the
        /// call does not fail over cache problems.
        /// </summary>
        public static async Task ClearCachedAuthTokenAsync()
        {
            IPublicClientApplication clientApp = await GetClientApplicationAsync().ConfigureAwait(false);
            IAccount account = (await clientApp.GetAccountsAsync().ConfigureAwait(false)).FirstOrDefault();

            if (account != null)
            {
                try
                {
                    await clientApp.RemoveAsync(account).ConfigureAwait(false);
                }
                catch (MsalException) { }
            }
        }

        /// <summary>
        /// All paths resolve under the app's special folder, as allowed by the default
        /// Files.ReadWrite.AppFolder scope.
        /// </summary>
        static IDriveItemRequestBuilder Root(GraphServiceClient graphClient)
        {
            return graphClient.Me.Drive.Special.AppRoot;
        }

        static async Task<IPublicClientApplication> GetClientApplicationAsync()
        {
            // Built anew on each call. The cached accounts that GetAccountsAsync returns depend on
            // whatever MSAL token cache this builder configures.
            IPublicClientApplication pca = PublicClientApplicationBuilder.Create(ClientId).WithHttpClientFactory(new MsalHttpClientFactory()).Build();
            await Task.CompletedTask;
            return pca;
        }

        /// <summary>
        /// The remote lookup and the clock-difference query run at once; both must finish before
        /// the decision.
        /// </summary>
        static async Task<OneDriveSyncStatus> GetSyncStatus(GraphServiceClient graphClient)
        {
            Task<DriveItem> GetRemoteFileTask = GetRemoteFile(graphClient);
            Task<TimeSpan> GetTimeDiffTask = SyncManager.GetTimeDifference();
            await Task.WhenAll(GetRemoteFileTask, GetTimeDiffTask).ConfigureAwait(false);
            DriveItem remoteFile = GetRemoteFileTask.Result;
            TimeSpan timeDiff = GetTimeDiffTask.Result;

            DateTime dbLastWriteTime = System.IO.File.GetLastWriteTimeUtc(App.DatabasePath);
            // A missing remote file passes null time and size, and SyncManager.GetSyncAction
            // decides what that means.
            SyncAction syncAction = SyncManager.GetSyncAction(timeDiff, dbLastWriteTime, remoteFile?.FileSystemInfo?.LastModifiedDateTime, Settings.SyncedTimestamp_OneDrive, Settings.SyncedTimestampCloud_OneDrive, remoteFile?.Size);

            return new OneDriveSyncStatus() { RemoteFile = remoteFile, DbLastWriteTime = dbLastWriteTime, SyncAction = syncAction, TimeDiff = timeDiff, RemoteFileSize = remoteFile?.Size };
        }

        static async Task<DriveItem> GetRemoteFile(GraphServiceClient graphClient)
        {
            DriveItem driveItem;

            try
            {
                // Only fileSystemInfo and size are requested, which is all GetSyncStatus and Sync
                // read from the item.
                driveItem = await Root(graphClient).ItemWithPath(FileName).Request().Select("fileSystemInfo,size").GetAsync().ConfigureAwait(false);
            }
            catch (ServiceException e) when (e.IsMatch(GraphErrorCode.ItemNotFound.ToString()))
            {
                //app file not found in approot. Insure app root exist
                try
                {
                    // Failures of this extra request are ignored; the missing file still returns
                    // null.
                    await Root(graphClient).Request().GetAsync().ConfigureAwait(false);
                }
                catch { }

                driveItem = null;
            }

            return driveItem;
        }
    }
}
