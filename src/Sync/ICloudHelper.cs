using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MeltaRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin.Essentials;

namespace SubTotal
{
    public static class ICloudHelper
    {
        public const string ApiToken = "your-api-token";
        public const string CallbackUrl = "cloudkit-icloud.zenvafen.grandtotal://";
        private const string BaseUrl = "https://api.apple-cloudkit.com/database/1/iCloud.zenvafen.grandtotal/production/private/";
        private const string TokenKey = "iCloud";
        private const string RecordType = "SyncFile";
        private static string RecordName = string.Format("data_v{0}", SyncManager.Version);
        private static string BackupRecordName => string.Format("backup_{0:yyyy-MM-dd}_v{1}", DateTime.Today, SyncManager.Version);
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };

        public static async Task<SyncResult> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, ICloudSyncStatus syncStatus = null)
        {
            try
            {
                ICloudSyncStatus status = syncStatus ?? await GetSyncStatus(feedbackHost);

                if (Settings.CloudUser == null)
                {
                    SyncManager.TrySetCloudUser(feedbackHost, "iCloud");
                }

                if (syncAction != SyncAction.Download && (syncAction == SyncAction.Upload || status.SyncAction == SyncAction.Upload))
                {
                    if (!merge && status.MyModifiedDate != null && (status.MyModifiedDate.Value - Settings.SyncedTimestampCloud_iCloud).Duration() > TimeSpan.FromSeconds(2))
                    {
                        return await Sync(feedbackHost, SyncAction.Download, true, status);
                    }

                    byte[] dbData = DatabaseHelper.GetCompressedDatabaseData();

                    if (!merge && feedbackHost.ShowSizeWarning && SyncManager.ShowSizeWarning(status.RemoteFileSize, dbData.Length))
                    {
                        SyncAction action = await SyncManager.ShowUploadWarning(feedbackHost);

                        if (action == SyncAction.Download)
                        {
                            return await Sync(feedbackHost, SyncAction.Download, false, status);
                        }
                        else if (action == SyncAction.None)
                        {
                            return SyncResult.NoData;
                        }
                    }

                    DateTimeOffset modified = status.DbLastWriteTime - status.TimeDiff;
                    await Upload(feedbackHost, dbData, modified);

                    Settings.SyncedTimestamp_iCloud = status.DbLastWriteTime;
                    Settings.SyncedTimestampCloud_iCloud = modified;

                    feedbackHost.UploadFinished(merge);
                    return SyncResult.NewData;
                }
                else if (syncAction == SyncAction.Download || status.SyncAction == SyncAction.Download)
                {
                    merge = merge || ((DateTimeOffset)status.DbLastWriteTime - Settings.SyncedTimestamp_iCloud).Duration() > TimeSpan.FromSeconds(2);

                    byte[] dbData = await Tools.HttpClient.GetByteArrayAsync(status.DownloadUrl.Replace("${f}", RecordName + ".st"));

                    if (feedbackHost.ShowSizeWarning && !merge && SyncManager.ShowSizeWarning(DatabaseHelper.GetCompressedDatabaseData().Length, dbData.Length))
                    {
                        SyncAction action = await SyncManager.ShowDownloadWarning(feedbackHost);

                        if (action == SyncAction.Upload)
                        {
                            return await Sync(feedbackHost, SyncAction.Upload, false, status);
                        }
                        else if (action == SyncAction.None)
                        {
                            return SyncResult.NoData;
                        }
                    }

                    if (DatabaseHelper.ApplyNewDatabase(new MemoryStream(dbData), merge))
                    {
                        status.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
                        return await Sync(feedbackHost, SyncAction.Upload, true, status);
                    }

                    Settings.SyncedTimestamp_iCloud = File.GetLastWriteTimeUtc(App.DatabasePath);
                    Settings.SyncedTimestampCloud_iCloud = status.MyModifiedDate.Value;

                    feedbackHost.DownloadFinished();
                    return SyncResult.NewData;
                }

                feedbackHost.NoActionFinished();
                return SyncResult.NoData;
            }
            catch (Exception ex)
            {
                if (ex.Message == Tools.SYNC_USER_CANCEL_CODE)
                {
                    Settings.SyncMode = SyncMode.Disabled;
                    return SyncResult.Failed;
                }
                else if (ex.Message == Tools.SYNC_NO_UI_CODE)
                {
                    return SyncResult.Failed;
                }
                else if (ex is SQLiteException sqlEx && sqlEx.Result == SQLite3.Result.SchemaChngd)
                {
                    SyncManager.ShowSyncErrorPopup(feedbackHost, sqlEx.Message, true);
                    return SyncResult.Failed;
                }
                else if (ex.Message.StartsWith("QUOTA_EXCEEDED"))
                {
                    SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
                    return SyncResult.Failed;
                }
                else if (Tools.IsSyncInternetProblem(ex))
                {
                    SyncManager.ShowInternetConnectionDialog(feedbackHost, ex);
                    return SyncResult.Failed;
                }

                SyncManager.SendMailDialog(feedbackHost, ex);
                return SyncResult.Failed;
            }
        }

        public static async Task<bool> CanClearCachedAuthTokenAsync()
        {
            return await SecureStorage.GetAsync(TokenKey).ConfigureAwait(false) != null;
        }

        public static Task ClearCachedAuthTokenAsync()
        {
            SecureStorage.Remove(TokenKey);
            return Task.CompletedTask;
        }

        private static async Task<ICloudSyncStatus> GetSyncStatus(SyncFeedbackHost feedbackHost)
        {
            Task<JObject> lookupTask = Post(feedbackHost, "records/lookup", new { records = new[] { new ICloudLookup() { recordName = RecordName } } });
            Task<TimeSpan> timeDiffTask = SyncManager.GetTimeDifference();

            await Task.WhenAll(lookupTask, timeDiffTask);

            JToken fields = lookupTask.Result["records"]?.FirstOrDefault()?["fields"];
            ICloudAsset asset = fields?["data"]?["value"]?.ToObject<ICloudAsset>();
            DateTimeOffset? modified = fields?["myModifiedDate"] is JToken date ? DateTimeOffset.FromUnixTimeMilliseconds((long)date["value"]) : null;
            DateTime dbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);

            return new ICloudSyncStatus()
            {
                DownloadUrl = asset?.downloadURL,
                MyModifiedDate = modified,
                DbLastWriteTime = dbLastWriteTime,
                SyncAction = SyncManager.GetSyncAction(timeDiffTask.Result, dbLastWriteTime, modified, Settings.SyncedTimestamp_iCloud, Settings.SyncedTimestampCloud_iCloud, asset?.size),
                TimeDiff = timeDiffTask.Result,
                RemoteFileSize = asset?.size
            };
        }

        private static async Task Upload(SyncFeedbackHost feedbackHost, byte[] dbData, DateTimeOffset modified)
        {
            string[] names = { RecordName, BackupRecordName };
            JObject tokens = await Post(feedbackHost, "assets/upload", new { tokens = names.Select(x => new ICloudAssetField() { recordName = x, recordType = RecordType, fieldName = "data" }) });

            UploadAssetResponse[] assets = await Task.WhenAll(names.Select(async x =>
            {
                string url = (string)tokens["tokens"].First(t => (string)t["recordName"] == x)["url"];
                using (HttpResponseMessage response = await Tools.HttpClient.PostAsync(url, new ByteArrayContent(dbData)))
                {
                    response.EnsureSuccessStatusCode();
                    return Tools.DeserializeFromStream<UploadAssetResponse>(await response.Content.ReadAsStreamAsync());
                }
            }));

            await Post(feedbackHost, "records/modify", new
            {
                operations = names.Select((x, i) => new
                {
                    operationType = "forceReplace",
                    record = new
                    {
                        recordName = x,
                        recordType = RecordType,
                        fields = new
                        {
                            data = new ICloudField() { value = assets[i].singleFile },
                            myModifiedDate = new ICloudField() { value = modified.ToUnixTimeMilliseconds() }
                        }
                    }
                })
            });
        }

        private static async Task<JObject> Post(SyncFeedbackHost feedbackHost, string operation, object body, bool retry = false)
        {
            string token = await SecureStorage.GetAsync(TokenKey);
            string url = BaseUrl + operation + "?ckAPIToken=" + ApiToken + (token == null ? "" : "&ckWebAuthToken=" + Uri.EscapeDataString(token));

            using (HttpResponseMessage response = await Tools.HttpClient.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json")))
            {
                string json = await response.Content.ReadAsStringAsync();
                JObject result = json.TrimStart().StartsWith("{") ? JObject.Parse(json) : new JObject();

                // CloudKit answers 421 AUTHENTICATION_REQUIRED with the sign-in page when the web auth token is missing or expired
                if ((int)response.StatusCode == 421 && !retry)
                {
                    await SignIn(feedbackHost, (string)result["redirectURL"]);
                    return await Post(feedbackHost, operation, body, true);
                }

                JToken error = result["serverErrorCode"] != null ? result : result["records"]?.FirstOrDefault(x => x["serverErrorCode"] != null && (string)x["serverErrorCode"] != "NOT_FOUND");
                if (!response.IsSuccessStatusCode || error != null)
                {
                    throw new Exception((string)error?["serverErrorCode"] + ": " + ((string)error?["reason"] ?? (int)response.StatusCode + " " + response.ReasonPhrase));
                }
                return result;
            }
        }

        private static async Task SignIn(SyncFeedbackHost feedbackHost, string redirectUrl)
        {
            await ClearCachedAuthTokenAsync();
            Settings.CloudUser = null;

            if (feedbackHost.UI == null)
            {
                throw new Exception(Tools.SYNC_NO_UI_CODE);
            }

            try
            {
                Uri res = await UnifiedAuth.AuthenticateAsync(new Uri(redirectUrl), CallbackUrl);
                string token = new WebAuthenticatorResult(res).Get("ckWebAuthToken") ?? throw new Exception("No ckWebAuthToken in " + res);
                await SecureStorage.SetAsync(TokenKey, token);
            }
            catch (TaskCanceledException)
            {
                throw new OperationCanceledException(Tools.SYNC_USER_CANCEL_CODE);
            }
        }
    }
}
