/*
 * Routes a sync request to the helper for whichever cloud provider Settings.SyncMode names, and
 * allows only one sync at a time. It also offers the pieces those helpers share: conflict dialogs
 * that turn a button press into a SyncAction, and error dialogs that find a live activity before
 * showing. Further shared pieces are a clock offset measured against NTP, and GetSyncAction, which
 * picks upload, download or nothing from timestamps and file sizes. Clearing auth clears every
 * provider's token, resets both its sync timestamps in Settings and turns sync off.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AndroidX.Fragment.App;
using Xamarin.Essentials;
using MeltaRo;
using AndroidX.AppCompat.App;
using Google.Android.Material.Dialog;
using System.Net;
using GuerrillaNtp;
using Microsoft.Graph;

namespace SubTotal
{
    /// <summary>
    /// SyncManager is a wrapper around all sync-related code.
    /// It provides a single entrypoint to synchronize the locally and cloud-stored databases, and exposes certain database actions like signing in and clearing the auth token.
    /// </summary>
    public static class SyncManager
    {
        /// <summary>
        /// Version of lib, used to determine if the shared directory from shared version of lib is in use, as that might have to be cleared.
        /// </summary>
        public const int Version = 1;

        /// <summary>
        /// The initial count of 1 allows a single holder. Sync takes it with Wait(0), so an
        /// overlapping call returns SyncResult.Failed at once instead of queueing.
        /// </summary>
        public static SemaphoreSlim SyncSema = new SemaphoreSlim(1);

        /// <summary>
        /// Synchronizes locally stored database with the one in cloud storage.
        /// </summary>
        /// <param name="verbose">Whether to show an error to the user in case sync is unsuccessful</param>
        /// <param name="activity">Current context, activity of Fragment</param>
        /// <returns>Returns the result of the sync</returns>
        public static Task<SyncResult> Sync(bool verbose, FragmentActivity activity)
        {
            // The verbose flag and the activity travel together in a SyncFeedbackHost, which the
            // provider helpers and dialog methods receive.
            return Sync(new SyncFeedbackHost(verbose) { UI = activity });
        }

        public static async Task<SyncAction> ShowUploadWarning(SyncFeedbackHost feedbackHost)
        {
            // Here Positive leads to Download, while in ShowDownloadWarning it leads to None;
            // Negative is reversed the same way. In both dialogs, any result other than those two
            // means Upload.
            switch (await AwaitableDialog.ShowAsync(feedbackHost.UI, Resource.Drawable.ic_info, App.GetString(Resource.String.WarningConflictUploadTitle), Resource.String.WarningConflictUploadLocal, Resource.String.WarningConflictDownloadLocal, Resource.String.btn_close).ConfigureAwait(false))
            {
                case DialogResult.Negative: return SyncAction.None;
                case DialogResult.Positive: return SyncAction.Download;
                default: return SyncAction.Upload;
            }
        }

        public static async Task<SyncAction> ShowDownloadWarning(SyncFeedbackHost feedbackHost)
        {
            switch (await AwaitableDialog.ShowAsync(feedbackHost.UI, Resource.Drawable.ic_info, App.GetString(Resource.String.WarningConflictDownloadTitle), Resource.String.WarningConflictDownloadLocal, Resource.String.WarningConflictUploadLocal, Resource.String.btn_close).ConfigureAwait(false))
            {
                case DialogResult.Negative: return SyncAction.Download;
                case DialogResult.Positive: return SyncAction.None;
                default: return SyncAction.Upload;
            }
        }

        public static void ShowSyncErrorPopup(SyncFeedbackHost feedbackHost, string body, bool sendToUpdatePage = false)
        {
            // A null, finishing or destroyed activity is swapped for the current foreground
            // activity. That replacement may itself be null if the activity is not a
            // FragmentActivity.
            if ((feedbackHost.UI?.IsFinishing ?? true) || (feedbackHost.UI?.IsDestroyed ?? true))
                feedbackHost.UI = Xamarin.Essentials.Platform.CurrentActivity as FragmentActivity;
            // Because && binds tighter than ||, a non-verbose host still gets the popup when
            // sendToUpdatePage is true. The popup never shows when no usable activity remains.
            if (!sendToUpdatePage && !feedbackHost.Verbose || (feedbackHost.UI?.IsFinishing ?? true) || (feedbackHost.UI?.IsDestroyed ?? true))
                return;

            new MaterialAlertDialogBuilder(feedbackHost.UI)
                .SetTitle(Resource.String.ban_title)
                .SetMessage(body)
                .SetPositiveButton(Resource.String.btn_update, delegate
                {
                    // The button carries the update label either way. It only navigates when
                    // sendToUpdatePage was set; otherwise it just closes the dialog.
                    if (sendToUpdatePage)
                        Tools.GoToAppUpdates();
                })
                .Show();
        }

        public static void SendMailDialog(SyncFeedbackHost feedbackHost, Exception e)
        {
            if ((feedbackHost.UI?.IsFinishing ?? true) || (feedbackHost.UI?.IsDestroyed ?? true))
                feedbackHost.UI = Xamarin.Essentials.Platform.CurrentActivity as FragmentActivity;

            // This uses the same activity fallback as ShowSyncErrorPopup, but only verbose hosts
            // ever see the dialog.
            if (!feedbackHost.Verbose || (feedbackHost.UI?.IsFinishing ?? true) || (feedbackHost.UI?.IsDestroyed ?? true))
                return;

            new MaterialAlertDialogBuilder(feedbackHost.UI)
                .SetTitle(Resource.String.ban_title)
                .SetMessage(Resource.String.SyncErrorUnknownBody)
                .SetNegativeButton(Resource.String.btn_close, delegate { })
                .SetPositiveButton(Resource.String.btn_sendMail, delegate
                {
                    // The subject carries the app version. The body is two newlines followed by
                    // the exception text, or by nothing when e is null.
                    Tools.SendMail("Sync error SubTotal (Android - v" + Tools.AppVersion + ")", "\n\n" + e?.ToString());
                })
                .Show();
        }

        public static async Task<SyncResult> Sync(SyncFeedbackHost feedbackHost)
        {
            // Returning before the try keeps the finally from releasing a semaphore this call
            // never took.
            if (!SyncSema.Wait(0)) return SyncResult.Failed;
            try
            {
                // Every provider helper starts with SyncAction.None. Disabled, or any mode not
                // listed, yields NoData without contacting a provider.
                switch (Settings.SyncMode)
                {
                    case SyncMode.OneDrive: return await OneDriveHelper.Sync(feedbackHost, SyncAction.None).ConfigureAwait(false);
                    case SyncMode.GoogleDrive: return await GoogleDriveHelper.Sync(feedbackHost, SyncAction.None).ConfigureAwait(false);
                    case SyncMode.Dropbox: return await DropboxHelper.Sync(feedbackHost, SyncAction.None).ConfigureAwait(false);
                    case SyncMode.WebDAV: return await WebDAVHelper.Sync(feedbackHost, SyncAction.None).ConfigureAwait(false);
                    case SyncMode.iCloud: return await ICloudHelper.Sync(feedbackHost, SyncAction.None).ConfigureAwait(false);
                    default: return SyncResult.NoData;
                }
            }
            finally
            {
                // This runs even when a helper throws, so a failed sync does not block later ones.
                // The exception still reaches the caller.
                SyncSema.Release();
            }
        }

        /// <summary>
        /// Removes all cached data.
        /// </summary>
        public static async Task ClearCachedAuthTokenAsync()
        {
            // Providers are cleared one after another. If an await throws, the later providers,
            // SyncMode, NewDatabaseDate and CloudUser are left unchanged.
            await OneDriveHelper.ClearCachedAuthTokenAsync().ConfigureAwait(false);
            Settings.SyncedTimestamp_OneDrive = DateTimeOffset.MinValue.AddYears(1);
            Settings.SyncedTimestampCloud_OneDrive = DateTimeOffset.MinValue.AddYears(1);

            await GoogleDriveHelper.ClearCachedAuthTokenAsync().ConfigureAwait(false);
            Settings.SyncedTimestamp_GoogleDrive = DateTimeOffset.MinValue.AddYears(1);
            Settings.SyncedTimestampCloud_GoogleDrive = DateTimeOffset.MinValue.AddYears(1);

            await DropboxHelper.ClearCachedAuthTokenAsync().ConfigureAwait(false);
            Settings.SyncedTimestamp_Dropbox = DateTimeOffset.MinValue.AddYears(1);
            Settings.SyncedTimestampCloud_Dropbox = DateTimeOffset.MinValue.AddYears(1);

            await WebDAVHelper.ClearCachedAuthTokenAsync().ConfigureAwait(false);
            Settings.SyncedTimestamp_WebDav = DateTimeOffset.MinValue.AddYears(1);
            Settings.SyncedTimestampCloud_WebDav = DateTimeOffset.MinValue.AddYears(1);

            await ICloudHelper.ClearCachedAuthTokenAsync().ConfigureAwait(false);
            Settings.SyncedTimestamp_iCloud = DateTimeOffset.MinValue.AddYears(1);
            Settings.SyncedTimestampCloud_iCloud = DateTimeOffset.MinValue.AddYears(1);

            Settings.SyncMode = SyncMode.Disabled;
            // Stamping NewDatabaseDate turns off GetSyncAction's time-based upload branch while
            // the database's last write stays within 30 seconds of this moment.
            Settings.NewDatabaseDate = DateTimeOffset.Now;
            Settings.CloudUser = null;
        }

        /// <summary>
        /// Checks if there is cached auth data, to see if a call to ClearCachedAuthTokenAsync is necessary.
        /// </summary>
        public static async Task<bool> CanClearCachedAuthTokenAsync()
        {
            // The five checks run concurrently. The result is true when at least one provider
            // reports cached data, and an exception from any of them surfaces from the await.
            return (await Task.WhenAll(
                OneDriveHelper.CanClearCachedAuthTokenAsync(),
                GoogleDriveHelper.CanClearCachedAuthTokenAsync(),
                DropboxHelper.CanClearCachedAuthTokenAsync(),
                WebDAVHelper.CanClearCachedAuthTokenAsync(),
                ICloudHelper.CanClearCachedAuthTokenAsync()
                ).ConfigureAwait(false)).Any(x => x);
        }

        public static bool ShowSizeWarning(long? oldFileSize, long newFileSize)
        {
            // This is true only when the new size is below 85 percent of the old. With an old size
            // of 1000, a new size of 800 gives true (850 > 800) and 900 gives false. An unknown
            // old size never warns.
            return oldFileSize != null && oldFileSize.Value * 0.85 > newFileSize;
        }

        public static void TrySetCloudUser(SyncFeedbackHost feedbackHost, string username)
        {
            Settings.CloudUser = username;
        }

        /// <summary>
        /// These statics cache the NTP measurement across calls. LastTimeCheck only advances after
        /// a successful query, so a failure is retried on the next call.
        /// </summary>
        private static DateTimeOffset LastTimeCheck = DateTimeOffset.MinValue;
        private static TimeSpan? TimeDiff = null;
        public static Task<TimeSpan> GetTimeDifference()
        {
            return Task.Run(() =>
            {
                try
                {
                    // recheck time every two hours
                    if (TimeDiff == null || DateTimeOffset.Now - LastTimeCheck > TimeSpan.FromHours(2))
                    {
                        var ntpClient = new NtpClient(Dns.GetHostAddresses("pool.ntp.org")[0])
                        {
                            Timeout = TimeSpan.FromSeconds(1.5)
                        };
                        // The correction offset is what must be added to the local clock to reach
                        // NTP time, so its negation is local minus NTP. A clock running 5 seconds
                        // fast stores +5 s, which the log line subtracts to show NTP time.
                        TimeDiff = -ntpClient.GetCorrectionOffset();
                        LastTimeCheck = DateTimeOffset.Now;
                        Tools.LogDebug("received NTP time, received at (local):" + DateTimeOffset.Now + " - NTP time: " + (DateTimeOffset.Now - TimeDiff));
                    }
                }
                catch
                {
                }
                // Any DNS or NTP failure is swallowed. The caller then gets the last successful
                // offset, or zero if no query ever succeeded.
                return Task.FromResult(TimeDiff ?? TimeSpan.Zero);
            });
        }

        /// <summary>
        /// Upload is tested first, so it wins over download. It is chosen when there is no remote
        /// file, or its size is exactly 0 (an unknown size does not count). It is also chosen when
        /// three tests all hold: the local write is over 30 s from NewDatabaseDate either way;
        /// remote time plus 2 s precedes the local write minus timeDiff; and the local write minus
        /// 0.1 s is after syncedTimestamp. With timeDiff +5 s and a write at 12:00:10, remote
        /// 12:00:02 passes the middle test (12:00:04 &lt; 12:00:05).
        /// </summary>
        public static SyncAction GetSyncAction(TimeSpan timeDiff, DateTime dbLastWriteTime, DateTimeOffset? remoteModified, DateTimeOffset syncedTimestamp, DateTimeOffset syncedTimestampCloud, long? remoteFileSize)
        {
            // upload criteria
            if (remoteModified == null ||
                remoteFileSize == 0 ||
                ((DateTimeOffset)dbLastWriteTime - Settings.NewDatabaseDate).Duration() > TimeSpan.FromSeconds(30) &&
                remoteModified.Value.AddSeconds(2) < (DateTimeOffset)(dbLastWriteTime - timeDiff) && (DateTimeOffset)dbLastWriteTime.AddSeconds(-0.1) > syncedTimestamp)
                return SyncAction.Upload;

            // download criteria
            // subtract a margin, as the providers do not report (or truncate) sub-second precision, which makes the local time easily 100/500ms higher
            if (remoteModified.Value.AddSeconds(-2) > syncedTimestampCloud)
                return SyncAction.Download;

            // This is reached when the remote time is at most 2 s past syncedTimestampCloud. With
            // syncedTimestampCloud at 12:00:00, a remote time of 12:00:01.5 minus 2 s gives
            // 11:59:59.5, which is not later, so None. A remote time of 12:00:03 would have given
            // Download.
            return SyncAction.None;
        }

        public static void ShowInternetConnectionDialog(SyncFeedbackHost h, Exception e)
        {
            // For a Microsoft Graph ServiceException the inner exception's message is shown
            // instead. A missing inner exception leaves the parentheses empty.
            var syncFailedMessage = e is ServiceException ? e.InnerException?.Message : e.Message;
            ShowSyncErrorPopup(h, App.GetString("SyncFailedInternetConnection") + " (" + syncFailedMessage + ")");
        }

        public static void ShowInsufficientSpaceDialog(SyncFeedbackHost h)
        {
            // Only verbose hosts see this message, because sendToUpdatePage stays false.
            ShowSyncErrorPopup(h, App.GetString("SyncFailedInsufficientSpace"));
        }
    }
}
