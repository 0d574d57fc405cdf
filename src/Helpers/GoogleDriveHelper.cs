/*
 * Syncs the local SQLite database with a file in a "SubTotal" folder at the root of the user's
 * Google Drive. Sync authorizes through the Google auth library, keeping tokens in
 * GoogleDataStore, which is backed by SecureStorage. Unless a status is passed in, it calls
 * GetSyncStatus, which finds the folder, the data file and today's backup file, then asks
 * SyncManager which direction to sync. An upload writes both files through UpdateFile and records
 * the synced timestamps in Settings. A download replaces or merges the local database, and after a
 * merge Sync calls itself to upload the result. Every exception becomes SyncResult.Failed after a
 * dialog chosen by its kind.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Drive.v3;
using Google.Apis.Util.Store;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Content.PM;
using Xamarin.Essentials;
using Google.Apis.Auth.OAuth2.Requests;
using Android.Accounts;
using Android;
using Android.OS;
using Java.Net;
using AndroidX.AppCompat.App;
using MeltaRo;
using AndroidX.Core.View;
using System.Runtime.CompilerServices;
using Google.Apis.Upload;
using SQLite;
using Newtonsoft.Json;
using System.Linq.Expressions;
using Google.Apis.Util;
using Google.Apis.Download;
using System.Globalization;

// https://stackoverflow.com/questions/14652718/rename-file-using-google-drive-api

namespace SubTotal {
    public static class GoogleDriveHelper {
        public const string ClientId = "your-client-id";
        public const string ClientSecret = null;
        /// <summary>
        /// Includes SyncManager.Version, so each data version syncs to its own file; it is computed
        /// once, when the class is initialized.
        /// </summary>
        private static string FileName = $"data_v{SyncManager.Version}.st";
        /// <summary>
        /// Evaluated on each access, so each day gets its own backup file. Uploads on the same day
        /// overwrite that day's backup, and earlier days' backups are left untouched.
        /// </summary>
        private static string BackupFileName => $"backup_{DateTime.Today:yyyy-MM-dd}_v{SyncManager.Version}.st";
        /// <summary>
        /// The remote change time is kept in this custom Drive property rather than in Drive's own
        /// modified time. UpdateFile writes it on upload and GetSyncStatus reads it back.
        /// </summary>
        private const string ModifiedDateCustomProperty = "myModifiedDate";
        /// <summary>
        /// Round-trip format, so parsing with the same format in GetSyncStatus restores the exact
        /// instant and offset.
        /// </summary>
        private const string ModifieDateTimeFormat = "o";

        /// <summary>
        /// Key under which GoogleDataStore keeps the credential, shared with the token check and
        /// clear methods below.
        /// </summary>
        private const string UserName = "GoogleDrive";

        /// <summary>
        /// Carried into recursive Sync calls so the folder and file lookups are not repeated.
        /// </summary>
        public class GoogleDriveSyncStatus : SyncStatus {
            public string FolderId { get; set; }
            public Google.Apis.Drive.v3.Data.File RemoteFile { get;set; }
            public Google.Apis.Drive.v3.Data.File RemoteBackupFile { get; set; }
            public DateTimeOffset? RemoteModified { get; set; }
        }

        /// <summary>
        /// syncAction forces a direction, and None lets GetSyncStatus decide. merge marks a pass
        /// that belongs to a merge, which skips the remote-change check and the size warnings. Sync
        /// may call itself at most a few levels deep: upload, then download-merge, then upload
        /// again.
        /// </summary>
        public static async Task<SyncResult> Sync (SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, GoogleDriveSyncStatus syncStatus = null) {
            try {
                // https://developers.google.com/api-client-library/dotnet/guide/aaa_client_secrets#xamarin
                // https://stackoverflow.com/questions/21096323/xamarin-google-credentials-using-cached-credential
                var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    new ClientSecrets {
                        ClientId = ClientId + InstallationFiles.GoogleIdSuffix,
                        ClientSecret = ClientSecret,
                    },
                    new[] { DriveService.Scope.DriveFile },
                    UserName,
                    CancellationToken.None,
                    new GoogleDataStore(),
                    new GoogleCodeReceiver(ClientId, feedbackHost.UI)
                );

                // The factory makes the Drive client use the app's shared HTTP handler.
                var initializer = new BaseClientService.Initializer {
                    HttpClientInitializer = credential,
                    ApplicationName = Strings.App_Name,
                    HttpClientFactory = new GoogleHttpClientFactory()
                };
                using (var driveClient = new Google.Apis.Drive.v3.DriveService(initializer)) {
                    // The account email is fetched only while no cloud user is stored; the "user"
                    // field limits the response to that part.
                    if (Settings.CloudUser == null) {
                        var aboutRequest = driveClient.About.Get();
                        aboutRequest.Fields = "user";
                        var aboutResult = await aboutRequest.ExecuteAsync();
                        SyncManager.TrySetCloudUser(feedbackHost, aboutResult.User.EmailAddress);
                    }

                    // A passed-in status skips the Drive queries; the merge path updates its
                    // DbLastWriteTime before passing it on.
                    var status = syncStatus ?? await GetSyncStatus(driveClient);

                    if (syncAction != SyncAction.Download) {
                        if (syncAction == SyncAction.Upload || status.SyncAction == SyncAction.Upload) {
                            // Remote-change check before a plain upload. If the file's custom
                            // timestamp differs from the last synced cloud timestamp by more than
                            // 2 s, someone else uploaded since then, so the remote copy is
                            // downloaded and merged first. For example, 10:00:01 against a synced
                            // 10:00:00 still uploads, while 10:00:03 downloads.
                            if (!merge && status.RemoteFile != null) {
                                // check online changed

                                if ((status.RemoteModified.Value - Settings.SyncedTimestampCloud_GoogleDrive).Duration() > TimeSpan.FromSeconds(2)) {

                                    return await Sync(feedbackHost, SyncAction.Download, merge: true, status);
                                }
                            }

                            // Upload merged file
                            var compressedData = DatabaseHelper.GetCompressedDatabaseData();
                            // Warns when the size change between the remote and new data looks
                            // suspicious. The user can switch to download, cancel, or go on with
                            // the upload.
                            if (!merge && feedbackHost.ShowSizeWarning && SyncManager.ShowSizeWarning(status.RemoteFileSize, compressedData.Length)) {
                                var warningResult = await SyncManager.ShowUploadWarning(feedbackHost);
                                if (warningResult == SyncAction.Download) {

                                    return await Sync(feedbackHost, SyncAction.Download, merge: false, status);
                                } else if (warningResult == SyncAction.None) {

                                    return SyncResult.NoData;
                                }
                            }
                            // Two separate streams over the same bytes, because the two uploads
                            // run concurrently and each needs its own read position.
                            using (MemoryStream main_stream = new MemoryStream(compressedData)) {
                                using (MemoryStream backup_stream = new MemoryStream(compressedData)) {
                                    // The stored remote time is the local write time shifted by
                                    // the clock difference from SyncManager. For example, a write
                                    // at 12:00:10 with a TimeDiff of 10 s is stored as 12:00:00
                                    // UTC.
                                    var newRemoteModified = (status.DbLastWriteTime - status.TimeDiff).ToUniversalTime();
                                    var modifiedDateProperty = new Dictionary<string, string> {
                                        { ModifiedDateCustomProperty, newRemoteModified.ToString(ModifieDateTimeFormat, CultureInfo.InvariantCulture) }
                                    };
                                    // The backup gets no properties, so only the data file carries
                                    // the timestamp GetSyncStatus reads.
                                    await Task.WhenAll(
                                        UpdateFile(driveClient, status.RemoteFile, modifiedDateProperty, main_stream, FileName, status.FolderId),
                                        UpdateFile(driveClient, status.RemoteBackupFile, null, backup_stream, BackupFileName, status.FolderId)
                                        );
                                    // Both synced timestamps are saved only after both uploads
                                    // complete. The next GetSyncStatus compares against them.
                                    Settings.SyncedTimestampCloud_GoogleDrive = newRemoteModified;
                                    Settings.SyncedTimestamp_GoogleDrive = status.DbLastWriteTime;

                                    feedbackHost.UploadFinished(merge);

                                    return SyncResult.NewData;
                                }
                            }
                        }

                    }

                    if (syncAction == SyncAction.Download || status.SyncAction == SyncAction.Download) {
                        // Forces a merge when the local database changed by more than 2 s since
                        // the last sync, so local edits are combined with the download instead of
                        // being replaced.
                        merge = merge || (status.DbLastWriteTime - Settings.SyncedTimestamp_GoogleDrive).Duration() > TimeSpan.FromSeconds(2); // Hack: somehow, once we have changed our modified date, the GetFile always returns a different result (a second later)
                        using (var stream = new MemoryStream()) {
                            // The result attribute contains the completed upload (or download) progress.
                            IDownloadProgress progress = await driveClient.Files.Get(status.RemoteFile.Id).DownloadAsync(stream);
                            if (progress.Status == DownloadStatus.Completed) {
                                // Compares the current local compressed size with the downloaded
                                // size; the user may switch to upload or cancel.
                                if (feedbackHost.ShowSizeWarning && !merge && SyncManager.ShowSizeWarning(DatabaseHelper.GetCompressedDatabaseData().LongLength, stream.Length)) {
                                    var warningResult = await SyncManager.ShowDownloadWarning(feedbackHost);
                                    if (warningResult == SyncAction.Upload) {
                                        return await Sync(feedbackHost, SyncAction.Upload, merge: false, status);
                                    } else if (warningResult == SyncAction.None) {
                                        return SyncResult.NoData;
                                    }
                                }
                                // ApplyNewDatabase reports whether the result was a merge. A
                                // merged database differs from the remote file, so it is uploaded
                                // again with the new write time.
                                merge = DatabaseHelper.ApplyNewDatabase(stream, merge);
                                if (merge) {
                                    status.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
                                    return await Sync(feedbackHost, SyncAction.Upload, true, status);
                                } else {
                                    // Without a merge the local database now matches the remote
                                    // file, so both synced timestamps are set to the current pair.
                                    Settings.SyncedTimestamp_GoogleDrive = File.GetLastWriteTimeUtc(App.DatabasePath);
                                    Settings.SyncedTimestampCloud_GoogleDrive = status.RemoteModified.Value;
                                    feedbackHost.DownloadFinished();
                                }
                                return SyncResult.NewData;
                            } else {
                                // A download that did not complete rethrows its exception into the
                                // catch below.
                                throw progress.Exception;
                            }
                        }
                    }

                    feedbackHost.NoActionFinished();
                    return SyncResult.NoData;
                }
            } catch (Exception ex) {
                // Matched by message text, using the codes thrown by GoogleCodeReceiver.
                if (ex.Message == Tools.SYNC_NO_UI_CODE) {
                    // Program started from alarm service without internet
                    return SyncResult.Failed;
                } else if (ex.Message == Tools.SYNC_USER_CANCEL_CODE) {
                    // A user cancel turns syncing off instead of retrying on the next run.
                    Settings.SyncMode = SyncMode.Disabled;
                    return SyncResult.Failed;
                } else if (ex is SQLiteException sqlEx && sqlEx.Result == SQLite3.Result.SchemaChngd) {
                    SyncManager.ShowSyncErrorPopup(feedbackHost, sqlEx.Message, true);
                    return SyncResult.Failed;
                } else if (ex.ToString().Contains("storageQuotaExceeded")) {
                    SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
                    return SyncResult.Failed;
                } else if (Tools.IsSyncInternetProblem(ex)) {
                    SyncManager.ShowInternetConnectionDialog(feedbackHost, ex);
                    return SyncResult.Failed;
                } else {
                    SyncManager.SendMailDialog(feedbackHost, ex);
                    return SyncResult.Failed;
                }
            }
        }

        /// <summary>
        /// True when a credential is stored under UserName.
        /// </summary>
        public static Task<bool> CanClearCachedAuthTokenAsync () {
            return new GoogleDataStore().CanDeleteAsync(UserName);
        }

        public static Task ClearCachedAuthTokenAsync () {
            // Removes the stored credential, so the next Sync has to authorize again.
            return new GoogleDataStore().DeleteAsync<object>(UserName);  // object, as it does not matter for the method
        }



        /// <summary>
        /// Creates the file with its name, properties and parent folder when file is null.
        /// Otherwise it replaces the content and properties of the existing file by id, leaving its
        /// name and parent unchanged. An upload that does not complete throws its exception.
        /// </summary>
        private static async Task UpdateFile (DriveService googleDriveClient, Google.Apis.Drive.v3.Data.File file, IDictionary<string, string> props, Stream stream, string fileName, string parentId) {
            if (file == null) {
                var fileMetadata = new Google.Apis.Drive.v3.Data.File {
                    Name = fileName,
                    Properties = props,
                    Parents = new List<string> { parentId }
                };

                // Create a new file, with metadata and stream.
                var request = googleDriveClient.Files.Create(fileMetadata, stream, "application/octet-stream");
                IUploadProgress progress = await request.UploadAsync().ConfigureAwait(false);
                if (progress.Status != UploadStatus.Completed)
                    throw progress.Exception;
            } else {
                IUploadProgress progress = await googleDriveClient.Files.Update(new Google.Apis.Drive.v3.Data.File() { Properties = props }, file.Id, stream, "application/octet-stream").UploadAsync().ConfigureAwait(false);
                if (progress.Status != UploadStatus.Completed)
                    throw progress.Exception;
            }
        }

        private static async Task<List<Google.Apis.Drive.v3.Data.File>> GetRelevantFiles (DriveService googleDriveClient, string folderId) {
            var fileRequest = googleDriveClient.Files.List();
            fileRequest.Fields = "files(id,trashed,size,properties,name)";
            // One query returns both the data file and today's backup, limited to non-trashed
            // files in the app folder.
            fileRequest.Q = $"(name='{FileName}' or name='{BackupFileName}') and trashed=false and '{folderId}' in parents";
            return (await fileRequest.ExecuteAsync().ConfigureAwait(false)).Files.ToList();
        }

        private static async Task<string> GetAppFolderId (DriveService googleDriveClient) {
            // Find folder if it exists or create folder
            var folderRequest = googleDriveClient.Files.List();
            folderRequest.Fields = "files(id,name,mimeType,parents)";
            // Looks only at the Drive root; when several folders match, the first returned is
            // used.
            folderRequest.Q = $"name='SubTotal' and mimeType='application/vnd.google-apps.folder' and trashed=false and 'root' in parents";
            var folderResults = await folderRequest.ExecuteAsync().ConfigureAwait(false);
            var folder = folderResults.Files.FirstOrDefault();
            if (folder == null) {
                // Created when missing, so the result always has a folder id.
                folder = await googleDriveClient.Files.Create(new Google.Apis.Drive.v3.Data.File() { Name = "SubTotal", MimeType = "application/vnd.google-apps.folder", Parents = new string[] { "root" } }).ExecuteAsync().ConfigureAwait(false);
            }
            return folder.Id;
        }

        private static async Task<GoogleDriveSyncStatus> GetSyncStatus (DriveService driveClient) {
            // The file query needs the folder id, so this lookup must finish before the parallel
            // step.
            var folderId = await GetAppFolderId(driveClient).ConfigureAwait(false);

            var GetRelevantFilesTask = GetRelevantFiles(driveClient, folderId);
            var GetTimeDiffTask = SyncManager.GetTimeDifference();
            await Task.WhenAll(GetRelevantFilesTask, GetTimeDiffTask).ConfigureAwait(false);
            // A missing file stays null, which later makes UpdateFile create it.
            var remoteFile = GetRelevantFilesTask.Result.Find(x => x.Name == FileName);
            var remoteBackupFile = GetRelevantFilesTask.Result.Find(x => x.Name == BackupFileName);
            var timeDiff = GetTimeDiffTask.Result;

            var dbWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
            DateTimeOffset? remoteModified = null;
            if (remoteFile != null) {
                // Expects the data file to carry the custom property, which every upload through
                // UpdateFile sets.
                var customPropertyKeyValue = remoteFile.Properties.First(x => x.Key == ModifiedDateCustomProperty);
                // If parsing fails, result is default, so remoteModified becomes
                // DateTimeOffset.MinValue rather than null.
                DateTimeOffset.TryParseExact(customPropertyKeyValue.Value, ModifieDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result);
                remoteModified = result;
            }

            // The decision uses clock offset, local and remote change times, the last synced pair
            // and the remote size.
            var syncAction = SyncManager.GetSyncAction(timeDiff, dbWriteTime, remoteModified, Settings.SyncedTimestamp_GoogleDrive, Settings.SyncedTimestampCloud_GoogleDrive, remoteFile?.Size);
            var syncStatus = new GoogleDriveSyncStatus {
                FolderId = folderId,
                RemoteFile = remoteFile,
                RemoteModified = remoteModified,
                RemoteBackupFile = remoteBackupFile,
                DbLastWriteTime = dbWriteTime,
                SyncAction = syncAction,
                TimeDiff = timeDiff,
                RemoteFileSize = remoteFile?.Size
            };
            return syncStatus;
        }

    }

    // https://github.com/googleapis/google-api-dotnet-client/blob/master/Src/GoogleApis.Auth/OAuth2/Responses/FileDataStore.cs
    public class GoogleDataStore : IDataStore {
        /// <summary>
        /// Does nothing, because each credential is a single SecureStorage entry removed through
        /// DeleteAsync.
        /// </summary>
        public Task ClearAsync () {
            return Task.CompletedTask;
        }

        /// <summary>
        /// True when a value is stored for the key. When reading throws with this specific HResult,
        /// the entry is removed and false is returned.
        /// </summary>
        public async Task<bool> CanDeleteAsync (string key) {
            bool result;
            try {
                result = (await SecureStorage.GetAsync(key).ConfigureAwait(false)) != null;
            } catch (System.Exception ex) when (ex.HResult == -2146893780) {
                await DeleteAsync<object>(key).ConfigureAwait(false);
                result = false;
            }
            return result;
        }

        public Task DeleteAsync<T> (string key) {
            // The removal is synchronous, so an already-completed task is returned.
            SecureStorage.Remove(key);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Values are stored as JSON. A missing entry or any read or deserialization failure
        /// returns default.
        /// </summary>
        public async Task<T> GetAsync<T> (string key) {
            try {
                var result = await SecureStorage.GetAsync(key).ConfigureAwait(false);
                if (result == null) {
                    return default;
                }

                return JsonConvert.DeserializeObject<T>(result);
            } catch {
                return default;
            }
        }

        public async Task StoreAsync<T> (string key, T value) {
            try {
                // Any exception is swallowed, so the call completes even when nothing was saved.
                await SecureStorage.SetAsync(key, Newtonsoft.Json.JsonConvert.SerializeObject(value)).ConfigureAwait(false);
            } catch {

            }
        }
    }
}
