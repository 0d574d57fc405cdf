using System;
using Android.App;
using Android.Content;
using Android.Net;
using AndroidX.Core.Content;
using Microsoft.AppCenter.Analytics;
using MeltaRo;

namespace SubTotal
{
    public class SyncStatus
    {
        public DateTime DbLastWriteTime { get; set; }

        public SyncAction SyncAction { get; set; }

        /// <summary>
        /// Negative if the local mtime is newer and positive if the remote mtime is.
        /// </summary>
        public TimeSpan TimeDiff { get; set; }

        public long? RemoteFileSize { get; set; }
    }

    public class SyncFeedbackHost
    {
        public SyncFeedbackHost(bool verbose)
        {
            Verbose = verbose;
        }

        public bool Verbose { get; set; }

        /// <summary>
        /// Returns if we should warn the user of a large download. Don't do it in the
        /// background or it will show up unexpectedly.
        /// </summary>
        public bool ShowSizeWarning => UI != null && Verbose;

        public AndroidX.Fragment.App.FragmentActivity UI { get; set; }

        public void NoActionFinished()
        {
            Tools.LogDebug("SyncNoAction");
            // Non-verbose syncs run in the background and finish without a toast.
            if (!Verbose)
                return;

            Tools.ShowToast(Resource.String.sync_is_already_up_to_date);
        }

        public void DownloadFinished()
        {
            Tools.LogDebug("SyncDownload");

            // The restart runs before the Verbose check, so a background download still restarts
            // the app; only the toast is skipped.
            App.Restart();

            if (!Verbose)
                return;

            Tools.ShowToast(Resource.String.sync_update_success);
        }

        public void UploadFinished(bool merge)
        {
            Tools.LogDebug("SyncUpload");

            // Only a merged upload restarts the app; a plain upload leaves it running.
            if (merge)
                App.Restart();

            if (!Verbose)
                return;

            Tools.ShowToast(Resource.String.sync_backup_success);
        }
    }
}
