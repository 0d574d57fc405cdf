// Replacement for Google.Apis.Auth and Google.Apis.Drive.v3 (the calls GoogleDriveHelper makes): sign-in through its ICodeReceiver; files in $STANDIN_CLOUD/googledrive/<user>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Download;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using StandIn.Cloud;

namespace Google
{
    public class GoogleApiException : Exception
    {
        public GoogleApiException(string serviceName, string message) : base($"The service {serviceName} has thrown an exception. {message}")
        {
        }
    }
}

namespace Google.Apis.Util
{
    // placeholder: src names this namespace only
    internal static class Placeholder
    {
    }
}

namespace Google.Apis.Util.Store
{
    public interface IDataStore
    {
        Task StoreAsync<T>(string key, T value);
        Task DeleteAsync<T>(string key);
        Task<T> GetAsync<T>(string key);
        Task ClearAsync();
    }
}

namespace Google.Apis.Http
{
    public interface IConfigurableHttpClientInitializer
    {
    }

    public class CreateHttpClientArgs
    {
    }

    public class HttpClientFactory
    {
        protected virtual HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
        {
            return new HttpClientHandler();
        }
    }
}

namespace Google.Apis.Auth.OAuth2.Requests
{
    public class AuthorizationCodeRequestUrl
    {
        readonly Uri authorizationServerUrl;

        public AuthorizationCodeRequestUrl(Uri authorizationServerUrl)
        {
            this.authorizationServerUrl = authorizationServerUrl;
        }

        public string ClientId { get; set; }
        public string RedirectUri { get; set; }
        public string Scope { get; set; }

        public Uri Build()
        {
            return new Uri(authorizationServerUrl + "?response_type=code&client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) + "&scope=" + Uri.EscapeDataString(Scope));
        }
    }
}

namespace Google.Apis.Auth.OAuth2.Responses
{
    public class AuthorizationCodeResponseUrl
    {
        public string Code { get; set; }
    }

    public class TokenResponse
    {
        public string AccessToken { get; set; }
    }
}

namespace Google.Apis.Auth.OAuth2
{
    public class ClientSecrets
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }

    public interface ICodeReceiver
    {
        string RedirectUri { get; }
        Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken);
    }

    public class UserCredential : IConfigurableHttpClientInitializer
    {
        internal UserCredential(string userId, TokenResponse token)
        {
            UserId = userId;
            Token = token;
        }

        public string UserId { get; }
        public TokenResponse Token { get; }
    }

    public static class GoogleWebAuthorizationBroker
    {
        // a stored token, else the receiver's sign-in whose code (the user name) is exchanged for a token and stored
        public static async Task<UserCredential> AuthorizeAsync(ClientSecrets clientSecrets, IEnumerable<string> scopes, string user, CancellationToken taskCancellationToken, IDataStore dataStore, ICodeReceiver codeReceiver)
        {
            TokenResponse token = await dataStore.GetAsync<TokenResponse>(user).ConfigureAwait(false);
            if (token?.AccessToken == null)
            {
                AuthorizationCodeRequestUrl url = new AuthorizationCodeRequestUrl(new Uri("https://accounts.google.com/o/oauth2/v2/auth"))
                {
                    ClientId = clientSecrets.ClientId,
                    RedirectUri = codeReceiver.RedirectUri,
                    Scope = string.Join(" ", scopes)
                };
                AuthorizationCodeResponseUrl response = await codeReceiver.ReceiveCodeAsync(url, taskCancellationToken).ConfigureAwait(false);
                token = new TokenResponse { AccessToken = await Task.Run(() => CloudStore.Issue("googledrive", response.Code)).ConfigureAwait(false) };
                await dataStore.StoreAsync(user, token).ConfigureAwait(false);
            }
            return new UserCredential(user, token);
        }
    }
}

namespace Google.Apis.Services
{
    public class BaseClientService : IDisposable
    {
        public BaseClientService(Initializer initializer)
        {
            HttpClientInitializer = initializer.HttpClientInitializer;
        }

        public IConfigurableHttpClientInitializer HttpClientInitializer { get; }

        public void Dispose()
        {
        }

        public class Initializer
        {
            public IConfigurableHttpClientInitializer HttpClientInitializer { get; set; }
            public string ApplicationName { get; set; }
            public HttpClientFactory HttpClientFactory { get; set; }
        }
    }
}

namespace Google.Apis.Upload
{
    public enum UploadStatus
    {
        NotStarted,
        Starting,
        Uploading,
        Completed,
        Failed
    }

    public interface IUploadProgress
    {
        UploadStatus Status { get; }
        Exception Exception { get; }
    }

    public class ResumableUpload
    {
        readonly Func<Task> upload;

        internal ResumableUpload(Func<Task> upload)
        {
            this.upload = upload;
        }

        public async Task<IUploadProgress> UploadAsync()
        {
            try
            {
                await upload().ConfigureAwait(false);
                return new Progress { Status = UploadStatus.Completed };
            }
            catch (Exception e)
            {
                return new Progress { Status = UploadStatus.Failed, Exception = e };
            }
        }

        class Progress : IUploadProgress
        {
            public UploadStatus Status { get; set; }
            public Exception Exception { get; set; }
        }
    }
}

namespace Google.Apis.Download
{
    public enum DownloadStatus
    {
        NotStarted,
        Downloading,
        Completed,
        Failed
    }

    public interface IDownloadProgress
    {
        DownloadStatus Status { get; }
        Exception Exception { get; }
    }

    internal class DownloadProgress : IDownloadProgress
    {
        public DownloadStatus Status { get; set; }
        public Exception Exception { get; set; }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }
        public IDictionary<string, string> Properties { get; set; }
        public long? Size { get; set; }
        public bool? Trashed { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
    }

    public class User
    {
        public string EmailAddress { get; set; }
    }

    public class About
    {
        public User User { get; set; }
    }
}

namespace Google.Apis.Drive.v3
{
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            About = new AboutResource(this);
            Files = new FilesResource(this);
        }

        public AboutResource About { get; }
        public FilesResource Files { get; }

        public class Scope
        {
            public const string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        internal string User => CloudStore.UserOf("googledrive", (HttpClientInitializer as UserCredential)?.Token?.AccessToken)
            ?? throw new GoogleApiException("drive", "HttpStatusCode is Unauthorized. Invalid Credentials [401]");

        // runs on the user's drive: its index (id -> entry) and folder (blobs named by id); the index is saved afterwards
        internal Task<T> Run<T>(Func<Dictionary<string, DriveEntry>, string, T> action)
        {
            return Task.Run(() =>
            {
                string folder = CloudStore.Folder("googledrive", User);
                lock (CloudStore.Gate)
                {
                    string indexFile = Path.Combine(folder, "index.json");
                    Dictionary<string, DriveEntry> index = CloudStore.Read<Dictionary<string, DriveEntry>>(indexFile);
                    T result = action(index, folder);
                    CloudStore.Write(indexFile, index);
                    return result;
                }
            });
        }
    }

    internal class DriveEntry
    {
        public string Name { get; set; }
        public string MimeType { get; set; }
        public List<string> Parents { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
        public DateTime ModifiedTime { get; set; }
        public bool Trashed { get; set; }

        internal Data.File ToFile(string id, string folder)
        {
            string blob = Path.Combine(folder, id);
            return new Data.File
            {
                Id = id,
                Name = Name,
                MimeType = MimeType,
                Parents = Parents.ToList(),
                Properties = Properties.Count == 0 ? null : new Dictionary<string, string>(Properties),
                Size = System.IO.File.Exists(blob) ? new FileInfo(blob).Length : null,
                Trashed = Trashed
            };
        }

        internal void Change(Data.File body)
        {
            Name = body.Name ?? Name;
            MimeType = body.MimeType ?? MimeType;
            foreach (KeyValuePair<string, string> property in body.Properties ?? new Dictionary<string, string>())
            {
                if (property.Value == null)
                    Properties.Remove(property.Key);
                else
                    Properties[property.Key] = property.Value;
            }
            ModifiedTime = DateTime.UtcNow;
        }

        internal static DriveEntry Create(Dictionary<string, DriveEntry> index, Data.File body, out string id)
        {
            id = Guid.NewGuid().ToString("N");
            DriveEntry entry = new DriveEntry { Parents = body.Parents?.ToList() ?? new List<string> { "root" } };
            entry.Change(body);
            return index[id] = entry;
        }

        internal static Exception NotFound(string id)
        {
            return new GoogleApiException("drive", "HttpStatusCode is NotFound. File not found: " + id + ". [404]");
        }
    }

    public class AboutResource
    {
        readonly DriveService service;

        internal AboutResource(DriveService service)
        {
            this.service = service;
        }

        public GetRequest Get()
        {
            return new GetRequest(service);
        }

        public class GetRequest
        {
            readonly DriveService service;

            internal GetRequest(DriveService service)
            {
                this.service = service;
            }

            public string Fields { get; set; }

            public async Task<Data.About> ExecuteAsync()
            {
                return new Data.About { User = new Data.User { EmailAddress = await Task.Run(() => service.User).ConfigureAwait(false) } };
            }
        }
    }

    public class FilesResource
    {
        readonly DriveService service;

        internal FilesResource(DriveService service)
        {
            this.service = service;
        }

        public ListRequest List()
        {
            return new ListRequest(service);
        }

        public CreateRequest Create(Data.File body)
        {
            return new CreateRequest(service, body);
        }

        public ResumableUpload Create(Data.File body, Stream stream, string contentType)
        {
            return new ResumableUpload(() => service.Run((index, folder) =>
            {
                DriveEntry entry = DriveEntry.Create(index, new Data.File { Name = body.Name, MimeType = body.MimeType ?? contentType, Parents = body.Parents, Properties = body.Properties }, out string id);
                Store(stream, Path.Combine(folder, id));
                return id;
            }));
        }

        public ResumableUpload Update(Data.File body, string fileId, Stream stream, string contentType)
        {
            return new ResumableUpload(() => service.Run((index, folder) =>
            {
                if (!index.TryGetValue(fileId, out DriveEntry entry))
                    throw DriveEntry.NotFound(fileId);
                Store(stream, Path.Combine(folder, fileId));
                entry.Change(body);
                return fileId;
            }));
        }

        public GetRequest Get(string fileId)
        {
            return new GetRequest(service, fileId);
        }

        static void Store(Stream stream, string blob)
        {
            string part = blob + ".upload";
            using (FileStream file = System.IO.File.Create(part))
            {
                stream.CopyTo(file);
            }
            System.IO.File.Move(part, blob, true);
        }

        public class ListRequest
        {
            readonly DriveService service;

            internal ListRequest(DriveService service)
            {
                this.service = service;
            }

            public string Fields { get; set; }
            public string Q { get; set; }

            public Task<Data.FileList> ExecuteAsync()
            {
                Func<DriveEntry, bool> filter = string.IsNullOrWhiteSpace(Q) ? (e => true) : new DriveQuery(Q).Parse();
                return service.Run((index, folder) => new Data.FileList { Files = index.Where(e => filter(e.Value)).Select(e => e.Value.ToFile(e.Key, folder)).ToList() });
            }
        }

        public class CreateRequest
        {
            readonly DriveService service;
            readonly Data.File body;

            internal CreateRequest(DriveService service, Data.File body)
            {
                this.service = service;
                this.body = body;
            }

            public Task<Data.File> ExecuteAsync()
            {
                return service.Run((index, folder) => DriveEntry.Create(index, body, out string id).ToFile(id, folder));
            }
        }

        public class GetRequest
        {
            readonly DriveService service;
            readonly string fileId;

            internal GetRequest(DriveService service, string fileId)
            {
                this.service = service;
                this.fileId = fileId;
            }

            public async Task<IDownloadProgress> DownloadAsync(Stream stream)
            {
                try
                {
                    byte[] content = await service.Run((index, folder) => index.ContainsKey(fileId) && System.IO.File.Exists(Path.Combine(folder, fileId))
                        ? System.IO.File.ReadAllBytes(Path.Combine(folder, fileId)) : throw DriveEntry.NotFound(fileId)).ConfigureAwait(false);
                    await stream.WriteAsync(content).ConfigureAwait(false);
                    return new DownloadProgress { Status = DownloadStatus.Completed };
                }
                catch (Exception e)
                {
                    return new DownloadProgress { Status = DownloadStatus.Failed, Exception = e };
                }
            }
        }
    }

    // the Drive query language as far as it is used: name/mimeType/trashed comparisons, '<id>' in parents, and, or, not, ( )
    internal class DriveQuery
    {
        readonly List<string> tokens;
        int position;

        internal DriveQuery(string q)
        {
            tokens = Regex.Matches(q, @"'(?:[^'\\]|\\.)*'|!=|[=()]|[\w.]+").Select(m => m.Value).ToList();
        }

        internal Func<DriveEntry, bool> Parse()
        {
            Func<DriveEntry, bool> filter = Or();
            if (position != tokens.Count)
                throw Invalid();
            return filter;
        }

        string Next => position < tokens.Count ? tokens[position++] : throw Invalid();

        bool Accept(string token)
        {
            bool found = position < tokens.Count && tokens[position] == token;
            position += found ? 1 : 0;
            return found;
        }

        Func<DriveEntry, bool> Or()
        {
            Func<DriveEntry, bool> left = And();
            while (Accept("or"))
            {
                Func<DriveEntry, bool> a = left, b = And();
                left = e => a(e) || b(e);
            }
            return left;
        }

        Func<DriveEntry, bool> And()
        {
            Func<DriveEntry, bool> left = Term();
            while (Accept("and"))
            {
                Func<DriveEntry, bool> a = left, b = Term();
                left = e => a(e) && b(e);
            }
            return left;
        }

        Func<DriveEntry, bool> Term()
        {
            if (Accept("not"))
            {
                Func<DriveEntry, bool> inner = Term();
                return e => !inner(e);
            }
            if (Accept("("))
            {
                Func<DriveEntry, bool> inner = Or();
                return Accept(")") ? inner : throw Invalid();
            }
            string left = Next, op = Next, right = Next;
            if (op == "in" && right == "parents")
            {
                string id = Text(left);
                return e => e.Parents.Contains(id);
            }
            Func<DriveEntry, string> field = left switch
            {
                "name" => e => e.Name,
                "mimeType" => e => e.MimeType,
                "trashed" => e => e.Trashed ? "true" : "false",
                _ => throw Invalid()
            };
            string value = right.StartsWith("'") ? Text(right) : right;
            return op switch
            {
                "=" => e => field(e) == value,
                "!=" => e => field(e) != value,
                _ => throw Invalid()
            };
        }

        string Text(string literal)
        {
            return literal.Length >= 2 && literal[0] == '\'' ? Regex.Replace(literal.Substring(1, literal.Length - 2), @"\\(.)", "$1") : throw Invalid();
        }

        Exception Invalid()
        {
            return new GoogleApiException("drive", "HttpStatusCode is BadRequest. Invalid Value [400]: q = " + string.Join(" ", tokens));
        }
    }
}
