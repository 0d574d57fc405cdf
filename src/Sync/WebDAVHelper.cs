/*
 * Keeps the local database in step with a single file on a WebDAV server. Sync loads the
 * credentials from SecureStorage, or asks for them in a dialog, and builds a client for that call
 * only. It then uses GetSyncStatus to learn the remote file, its modified time, the clock
 * difference and the suggested action. From there it uploads, downloads or does nothing, and it
 * calls itself again for conflict merges and for choices made in the size warning. The Settings
 * timestamps saved after each transfer are what later status checks and conflict tests compare
 * against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using WebDav;
using Xamarin.Essentials;

namespace SubTotal
{
	public static class WebDAVHelper
	{
		/// <summary>
		/// Built once, when the type is first used, from SyncManager.Version.
		/// </summary>
		private static String FileName = String.Format("SubTotal/data_v{0}.st", SyncManager.Version);
	
		/// <summary>
		/// The name holds only the date, so every upload on the same day overwrites one backup
		/// file; the first upload on a new day creates another.
		/// </summary>
		private static String BackupFileName
		{
			get { return String.Format("SubTotal/backup_{0:yyyy-MM-dd}_v{1}.st", DateTime.Today, SyncManager.Version); }
		}
	
		public class WebDavSyncStatus : SyncStatus
		{
			public WebDavResource RemoteFile { get; set; }
			public DateTimeOffset? RemoteModified { get; set; }
		}
	
		/// <summary>
		/// The property lives in the "ST:" namespace, and its value is written and parsed in the
		/// round-trip "o" format.
		/// </summary>
		private const string ModifiedDateCustomProperty = "clientModifiedDate";
		private const string ModifieDateTimeFormat = "o";
	
		/// <summary>
		/// syncAction forces a direction, merge marks a call made inside an earlier Sync, and a
		/// passed-in syncStatus is reused so recursive calls skip a second PROPFIND.
		/// </summary>
		public static async Task<SyncResult> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, WebDavSyncStatus syncStatus = null)
		{
			/*
			 * New Webdav Client per sync! Webdav Clients do not dispose handler in Dispose()
			 * https://github.com/geersch/WebDav.Client/issues/95
			 */
			WebDavClient client = null;
			
			try
			{
				WebDavCredentials credentials = null;
			
				String credentialsJson = await SecureStorage.GetAsync("WebDAV");
				if (credentialsJson is null)
				{
					// The semaphore starts at zero, so the wait below resumes only once the
					// dialog's callback stores the credentials and releases it.
					SemaphoreSlim sema = new SemaphoreSlim(0);
					Action<WebDavCredentials> finished = (WebDavCredentials _credentials) =>
					{
						credentials = _credentials;
						sema.Release();
					};
				
					MeltaRo.Tools.ShowAllowStateLoss(new WebDavDialog(finished), feedbackHost.UI.SupportFragmentManager, "webdav");
					await sema.WaitAsync();
				
					// If the dialog returns nothing or an empty URL, sync is switched off instead
					// of retried.
					if (credentials is null || String.IsNullOrWhiteSpace(credentials.URL))
					{
						Settings.SyncMode = SyncMode.Disabled;
						return SyncResult.Failed;
					}
				
					await SecureStorage.SetAsync("WebDAV", JsonConvert.SerializeObject(credentials));
				}
				else
				{
					credentials = JsonConvert.DeserializeObject<WebDavCredentials>(credentialsJson);
				}
				
				SyncManager.TrySetCloudUser(feedbackHost, credentials.Username);
			
				String url = credentials.URL;
				// A scheme is added when missing, and a trailing slash is added because relative
				// URIs such as FileName otherwise replace the last path segment of the base
				// address.
				if (!url.StartsWith("http"))
				{
					url = "http://" + url;
				}
				if (!url.EndsWith("/"))
				{
					url = url + "/";
				}
				
				HttpClientHandler httpHandler = new HttpClientHandler()
				{
					AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip,
					Credentials = new NetworkCredential(credentials.Username, credentials.Password),
				};
				client = new WebDavClient(new HttpClient(httpHandler, true) { BaseAddress = new Uri(url) });
			
				if (syncStatus is null)
				{
					syncStatus = await GetSyncStatus(client);
				}
				
				// This branch runs when upload is forced, or when the status suggests upload and
				// download was not forced.
				if (syncAction == SyncAction.Upload || (syncAction != SyncAction.Download && syncStatus.SyncAction == SyncAction.Upload))
				{
					// If the remote file moved more than 2 seconds away from the last synced cloud
					// time, another client wrote it. Example: synced at 10:00:00 and remote at
					// 10:00:05 gives 5s, so the code downloads with merge set before it uploads.
					if (!merge &&
					    !(syncStatus.RemoteFile is null) &&
					    (syncStatus.RemoteModified.Value - Settings.SyncedTimestampCloud_WebDav).Duration() > TimeSpan.FromSeconds(2))
					{
						return await Sync(feedbackHost, SyncAction.Download, true, syncStatus);
					}
			
					// No remote file means the first upload, so the collection is created first.
					if (syncStatus.RemoteFile is null)
					{
						await client.Mkcol("SubTotal");
					}
				
					Byte[] body = DatabaseHelper.GetCompressedDatabaseData();
#pragma warning disable RECS0165
					// The warning is skipped on merge passes, and the user may switch to download
					// or cancel.
					if (!merge && feedbackHost.ShowSizeWarning && SyncManager.ShowSizeWarning(syncStatus.RemoteFileSize, body.Length))
					{
						SyncAction result = await SyncManager.ShowUploadWarning(feedbackHost);
						if (result == SyncAction.Download)
						{
							return await Sync(feedbackHost, SyncAction.Download, false, syncStatus);
						}
						else if (result == SyncAction.None)
						{
							return SyncResult.NoData;
						}
					}
#pragma warning restore RECS0165
			
					using (MemoryStream stream = new MemoryStream(body))
					using (MemoryStream backupStream = new MemoryStream(body))
					{
						// Both PUTs run at the same time, and any failed response throws.
						WebDavResponse[] responses = await Task.WhenAll(client.PutFile(FileName, stream), client.PutFile(BackupFileName, backupStream));
						responses.ToList().ForEach(CheckResponse);
			
						//Convert timestamp back to utc, we wan´t to store utc even if the library handles non-utc servertime (Mono -.-)
						String utcTimestamp = (syncStatus.DbLastWriteTime - syncStatus.TimeDiff).ToUniversalTime().ToString(ModifieDateTimeFormat, CultureInfo.InvariantCulture);
						// The time stored is the local write time shifted by TimeDiff into server
						// time. GetSyncStatus reads it back as RemoteModified.
						ProppatchResponse proppatchResponse = await client.Proppatch(FileName, new ProppatchParameters()
						{
							Namespaces = new List<NamespaceAttr>() { new NamespaceAttr("st", "ST:") },
							PropertiesToSet = new Dictionary<XName, string>()
							{
								{ XName.Get(ModifiedDateCustomProperty, "ST:"), utcTimestamp },
							}
						});
						CheckResponse(proppatchResponse);
						
						//If custom property does not exist (e.g first upload for this client), we need to update our local file timestamps to match remote file
						if (proppatchResponse.PropertyStatuses.Count == 0)
						{
							// The local time is the server modified time plus TimeDiff. Example:
							// 12:00:00 remote with a 3s difference sets the file to 12:00:03.
							WebDavResource remoteFile = await GetRemoteFile(client);
							if (remoteFile?.LastModifiedDate != null)
							{
								DateTime downloadTime = remoteFile.LastModifiedDate.Value + syncStatus.TimeDiff;
								File.SetLastWriteTimeUtc(App.DatabasePath, downloadTime);
								syncStatus.DbLastWriteTime = downloadTime;
							}
						}
					}
					// The cloud timestamp is kept in server time so the 2-second conflict check
					// above compares like with like.
					Settings.SyncedTimestamp_WebDav = syncStatus.DbLastWriteTime;
					Settings.SyncedTimestampCloud_WebDav = syncStatus.DbLastWriteTime - syncStatus.TimeDiff;
					feedbackHost.UploadFinished(merge);
					return SyncResult.NewData;
				}
				else if (syncAction == SyncAction.Download || syncStatus.SyncAction == SyncAction.Download)
				{
					// Merge is set when the local database changed more than 2 seconds after the
					// last sync, so a plain replace would lose local edits.
					merge |= !merge && (Settings.SyncedTimestamp_WebDav - syncStatus.DbLastWriteTime).Duration() > TimeSpan.FromSeconds(2);
			
					using (WebDavStreamResponse response = await client.GetRawFile(FileName))
					{
						CheckResponse(response);
				
						Byte[] body;
						using (MemoryStream stream = new MemoryStream())
						{
							await response.Stream.CopyToAsync(stream);
							body = stream.ToArray();
						}
					
#pragma warning disable RECS0165
						// The warning compares the current compressed local size with the
						// downloaded size.
						if (feedbackHost.ShowSizeWarning && !merge && SyncManager.ShowSizeWarning(DatabaseHelper.GetCompressedDatabaseData().Length, body.Length))
						{
							SyncAction result = await SyncManager.ShowDownloadWarning(feedbackHost);
							if (result == SyncAction.Upload)
							{
								return await Sync(feedbackHost, SyncAction.Upload, false, syncStatus);
							}
							else if (result == SyncAction.None)
							{
								return SyncResult.NoData;
							}
						}
#pragma warning restore RECS0165
			
						// A true result leads to an upload of the merged database with merge set,
						// which skips the conflict check and the size warning.
						if (DatabaseHelper.ApplyNewDatabase(new MemoryStream(body), merge, false))
						{
							syncStatus.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
							return await Sync(feedbackHost, SyncAction.Upload, true, syncStatus);
						}
				
						Settings.SyncedTimestamp_WebDav = File.GetLastWriteTimeUtc(App.DatabasePath);
						Settings.SyncedTimestampCloud_WebDav = syncStatus.RemoteModified.Value;
						feedbackHost.DownloadFinished();
						return SyncResult.NewData;
					}
				}
			
				// Reached when the status suggested neither upload nor download.
				feedbackHost.NoActionFinished();
				return SyncResult.NoData;
			}
			catch (Exception ex)
			{
				// A schema-changed SQLite error gets a plain popup; every other error offers the
				// mail dialog.
				if (ex is SQLite.SQLiteException sqlEx && sqlEx.Result == SQLite.SQLite3.Result.SchemaChngd)
				{
					SyncManager.ShowSyncErrorPopup(feedbackHost, sqlEx.Message, false);
					return SyncResult.Failed;
				}
			
				SyncManager.SendMailDialog(feedbackHost, ex);
				return SyncResult.Failed;
			}
			finally
			{
				// This runs on every return, so each recursive call disposes only the client it
				// built.
				if (!(client is null))
				{
					client.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Turns a failed response into an exception, which Sync's catch block handles.
		/// </summary>
		private static void CheckResponse(WebDavResponse response)
		{
			if (!response.IsSuccessful)
			{
				throw new Exception(response.ToString());
			}
		}
	
		/// <summary>
		/// Returns true when credentials are stored. For the one HResult handled here, the entry is
		/// removed and false is returned.
		/// </summary>
		public static async Task<bool> CanClearCachedAuthTokenAsync()
		{
			try
			{
				return await SecureStorage.GetAsync("WebDAV").ConfigureAwait(false) != null;
			}
			catch (Exception ex) when (ex.HResult == -2146893780)
			{
				//Throws TargetInvocationException if Android Keystore key has been corrupted
				SecureStorage.Remove("WebDAV");
				return false;
			}
		}
		
		/// <summary>
		/// The removal is synchronous and is wrapped in a completed task.
		/// </summary>
		public static Task ClearCachedAuthTokenAsync()
		{
			SecureStorage.Remove("WebDAV");
			return Task.CompletedTask;
		}
		
		/// <summary>
		/// The PROPFIND and the clock-difference lookup run at the same time.
		/// </summary>
		private static async Task<WebDavSyncStatus> GetSyncStatus(WebDavClient client)
		{
			Task<WebDavResource> remoteFileTask = GetRemoteFile(client);
			Task<TimeSpan> timeDiffTask = SyncManager.GetTimeDifference();
			
			await Task.WhenAll(remoteFileTask, timeDiffTask).ConfigureAwait(false);
			WebDavResource remoteFile = remoteFileTask.Result;
			TimeSpan timeDiff = timeDiffTask.Result;

			DateTime dbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
			DateTimeOffset? remoteModified = null;
			// The match needs both the local name and the "ST:" namespace. Without the property,
			// the server's DAV last-modified time is used.
			WebDavProperty customProperty = remoteFile?.Properties?.FirstOrDefault(x => x.Name.LocalName == ModifiedDateCustomProperty && x.Name.NamespaceName == "ST:");
			if (customProperty != null)
			{
				DateTimeOffset.TryParseExact(customProperty.Value, ModifieDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset customPropertyOffset);
				remoteModified = customPropertyOffset;
			}
			else
			{
				remoteModified = remoteFile?.LastModifiedDate;
			}
			// The upload/download decision is made in SyncManager from the local and remote times
			// and the last synced pair.
			SyncAction syncAction = SyncManager.GetSyncAction(timeDiff, dbLastWriteTime, remoteModified, Settings.SyncedTimestamp_WebDav, Settings.SyncedTimestampCloud_WebDav, remoteFile?.ContentLength);

			return new WebDavSyncStatus()
			{
				RemoteFile = remoteFile,
				DbLastWriteTime = dbLastWriteTime,
				RemoteModified = remoteModified,
				SyncAction = syncAction,
				TimeDiff = timeDiff,
				RemoteFileSize = remoteFile?.ContentLength
			};
		}
		
		/// <summary>
		/// Requests only the named properties for FileName. A 404 is not treated as an error, and
		/// null is returned when no resource is listed.
		/// </summary>
		private static async Task<WebDavResource> GetRemoteFile(WebDavClient client)
		{
			PropfindResponse remoteFiles = await client.Propfind(FileName, new PropfindParameters()
			{
				RequestType = PropfindRequestType.NamedProperties,
				Namespaces = new[]
				{
					new NamespaceAttr("st", "ST:"),
					new NamespaceAttr("d", "DAV:")
				},
				//These must match the webserver configured properties! (CustomProperties)
				CustomProperties = new[] {
					XName.Get(ModifiedDateCustomProperty, "ST:"),
					XName.Get("getlastmodified", "DAV:"),
					XName.Get("getcontentlength", "DAV:"),
				}
			}).ConfigureAwait(false);
		
			if (remoteFiles.StatusCode != (int)HttpStatusCode.NotFound)
			{
				CheckResponse(remoteFiles);
			}
			return remoteFiles.Resources?.FirstOrDefault();
		}
	}
}
