// Replacement for Microsoft.Graph v4 (the request builders OneDriveHelper calls): the app folder is $STANDIN_CLOUD/onedrive/<user>/approot, the user found by the bearer token.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using StandIn.Cloud;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        readonly Func<HttpRequestMessage, Task> authenticate;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequestAsyncDelegate)
        {
            authenticate = authenticateRequestAsyncDelegate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return authenticate(request);
        }
    }

    public enum GraphErrorCode
    {
        AccessDenied,
        InvalidAuthenticationToken,
        ItemNotFound,
        QuotaExceeded
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null) : base($"Code: {error.Code}\nMessage: {error.Message}", innerException)
        {
            Error = error;
        }

        public Error Error { get; }

        public bool IsMatch(string errorCode)
        {
            return string.Equals(Error.Code, errorCode, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class FileSystemInfo
    {
        public DateTimeOffset? LastModifiedDateTime { get; set; }
    }

    public class DriveItem
    {
        public FileSystemInfo FileSystemInfo { get; set; }
        public long? Size { get; set; }
    }

    public class DriveItemUploadableProperties
    {
        public FileSystemInfo FileSystemInfo { get; set; }
    }

    public class GraphServiceClient
    {
        readonly IAuthenticationProvider authenticationProvider;

        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            this.authenticationProvider = authenticationProvider;
        }

        public UserRequestBuilder Me => new UserRequestBuilder(this);

        // "me/drive/special/approot/<path>" of the token's user
        internal async Task<string> LocateAsync(string path)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/drive/special/approot"))
            {
                await authenticationProvider.AuthenticateRequestAsync(request).ConfigureAwait(false);
                string user = await Task.Run(() => CloudStore.UserOf("onedrive", request.Headers.Authorization?.Parameter)).ConfigureAwait(false);
                if (user == null)
                    throw new ServiceException(new Error { Code = "InvalidAuthenticationToken", Message = "Access token validation failure." });
                return CloudStore.Resolve(CloudStore.Folder("onedrive", user, "approot"), path);
            }
        }

        internal static ServiceException NotFound()
        {
            return new ServiceException(new Error { Code = "itemNotFound", Message = "Item not found" });
        }
    }

    public class UserRequestBuilder
    {
        internal UserRequestBuilder(GraphServiceClient client)
        {
            Drive = new DriveRequestBuilder { Special = new DriveSpecialCollectionRequestBuilder { AppRoot = new DriveItemRequestBuilder(client, "") } };
        }

        public DriveRequestBuilder Drive { get; }
    }

    public class DriveRequestBuilder
    {
        public DriveSpecialCollectionRequestBuilder Special { get; internal set; }
    }

    public class DriveSpecialCollectionRequestBuilder
    {
        public IDriveItemRequestBuilder AppRoot { get; internal set; }
    }

    public interface IDriveItemRequestBuilder
    {
        IDriveItemRequestBuilder ItemWithPath(string path);
        DriveItemContentRequestBuilder Content { get; }
        DriveItemRequest Request();
        DriveItemCreateUploadSessionRequestBuilder CreateUploadSession(DriveItemUploadableProperties item = null);
    }

    // an item of the app folder, by its path
    public abstract class DriveItemReference
    {
        internal readonly GraphServiceClient Client;
        internal readonly string Path;

        internal DriveItemReference(GraphServiceClient client, string path)
        {
            Client = client;
            Path = path;
        }
    }

    public class DriveItemRequestBuilder : DriveItemReference, IDriveItemRequestBuilder
    {
        internal DriveItemRequestBuilder(GraphServiceClient client, string path) : base(client, path)
        {
        }

        public IDriveItemRequestBuilder ItemWithPath(string path)
        {
            return new DriveItemRequestBuilder(Client, Path + "/" + path.Trim('/'));
        }

        public DriveItemContentRequestBuilder Content => new DriveItemContentRequestBuilder(Client, Path);

        public DriveItemRequest Request()
        {
            return new DriveItemRequest(Client, Path);
        }

        public DriveItemCreateUploadSessionRequestBuilder CreateUploadSession(DriveItemUploadableProperties item = null)
        {
            return new DriveItemCreateUploadSessionRequestBuilder(Client, Path) { Item = item };
        }
    }

    public class DriveItemRequest : DriveItemReference
    {
        internal DriveItemRequest(GraphServiceClient client, string path) : base(client, path)
        {
        }

        public DriveItemRequest Select(string value)
        {
            return this;
        }

        public async Task<DriveItem> GetAsync()
        {
            string file = await Client.LocateAsync(Path).ConfigureAwait(false);
            if (Directory.Exists(file))
                return new DriveItem { FileSystemInfo = new FileSystemInfo { LastModifiedDateTime = Directory.GetLastWriteTimeUtc(file) } };
            if (!File.Exists(file))
                throw GraphServiceClient.NotFound();
            return new DriveItem { FileSystemInfo = new FileSystemInfo { LastModifiedDateTime = File.GetLastWriteTimeUtc(file) }, Size = new System.IO.FileInfo(file).Length };
        }
    }

    public class DriveItemContentRequestBuilder : DriveItemReference
    {
        internal DriveItemContentRequestBuilder(GraphServiceClient client, string path) : base(client, path)
        {
        }

        public DriveItemContentRequest Request()
        {
            return new DriveItemContentRequest(Client, Path);
        }
    }

    public class DriveItemContentRequest : DriveItemReference
    {
        internal DriveItemContentRequest(GraphServiceClient client, string path) : base(client, path)
        {
        }

        public async Task<Stream> GetAsync(CancellationToken cancellationToken, HttpCompletionOption completionOption)
        {
            string file = await Client.LocateAsync(Path).ConfigureAwait(false);
            if (!File.Exists(file))
                throw GraphServiceClient.NotFound();
            return new MemoryStream(await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false));
        }
    }

    public class DriveItemCreateUploadSessionRequestBuilder : DriveItemReference
    {
        internal DriveItemUploadableProperties Item;

        internal DriveItemCreateUploadSessionRequestBuilder(GraphServiceClient client, string path) : base(client, path)
        {
        }

        public DriveItemCreateUploadSessionRequestBuilder Request()
        {
            return this;
        }

        public async Task<UploadSession> PostAsync()
        {
            string target = await Client.LocateAsync(Path).ConfigureAwait(false);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            return new UploadSession { Target = target, Part = target + ".upload-" + Guid.NewGuid().ToString("N"), Modified = Item?.FileSystemInfo?.LastModifiedDateTime };
        }
    }

    public class UploadSession
    {
        internal string Target;
        internal string Part;
        internal DateTimeOffset? Modified;
    }

    // The chunked upload of an upload session, with the type names OneDriveHelper uses.
    public static class Converters
    {
        public static UploadStreamProvider NewStreamProvider(Stream stream)
        {
            return new UploadStreamProvider(stream);
        }
    }

    public class UploadStreamProvider
    {
        readonly Stream stream;

        internal UploadStreamProvider(Stream stream)
        {
            this.stream = stream;
        }

        public IUploadableStream CreateStream(long offset, long? length)
        {
            return new UploadableStream { Stream = stream, Offset = offset, Length = length ?? stream.Length - offset };
        }
    }

    public class UploadRange
    {
        public long? From { get; internal set; }
        public long? To { get; internal set; }
    }

    public interface IUploadableStream
    {
        UploadRange NextRange { get; }
        void GetNextRange(string nextExpectedRange);
    }

    internal class UploadableStream : IUploadableStream
    {
        internal Stream Stream;
        internal long Offset;
        internal long Length;
        internal long Position;
        internal int ChunkSize = 320 * 1024;

        public UploadRange NextRange => Position < Length ? new UploadRange { From = Position, To = Math.Min(Position + ChunkSize, Length) - 1 } : new UploadRange();

        // "<from>-" as the service answers; null when the upload is complete
        public void GetNextRange(string nextExpectedRange)
        {
            Position = nextExpectedRange == null ? Length : long.Parse(nextExpectedRange.Split('-')[0]);
        }
    }

    public class UploadStreamChunkBuilder
    {
        internal readonly int MaxChunkSize;

        public UploadStreamChunkBuilder(int maxChunkSize)
        {
            MaxChunkSize = maxChunkSize;
        }
    }

    public class UploadChunkRequestBuilder
    {
        internal UploadableStream Stream;
    }

    public class UploadChunkResponse
    {
        public bool UploadSucceeded { get; internal set; }
        public string NextExpectedRange { get; internal set; }
    }

    public class UploadResult<T>
    {
    }

    public class PreAuthenticatedChunkUploadProvider
    {
        readonly UploadSession session;

        public PreAuthenticatedChunkUploadProvider(UploadSession session, GraphServiceClient client, IUploadableStream stream)
        {
            this.session = session;
        }

        public UploadChunkRequestBuilder CreateRequestBuilder(IUploadableStream stream, UploadStreamChunkBuilder chunkBuilder)
        {
            UploadableStream uploadable = (UploadableStream)stream;
            uploadable.ChunkSize = chunkBuilder.MaxChunkSize;
            return new UploadChunkRequestBuilder { Stream = uploadable };
        }

        public async Task<UploadChunkResponse> SendChunkRequestAsync(UploadChunkRequestBuilder request)
        {
            UploadableStream uploadable = request.Stream;
            UploadRange range = uploadable.NextRange;
            byte[] chunk = new byte[range.To.Value - range.From.Value + 1];
            uploadable.Stream.Position = uploadable.Offset + range.From.Value;
            await uploadable.Stream.ReadExactlyAsync(chunk).ConfigureAwait(false);
            using (FileStream part = new FileStream(session.Part, FileMode.OpenOrCreate, FileAccess.Write))
            {
                part.Position = range.From.Value;
                await part.WriteAsync(chunk).ConfigureAwait(false);
            }
            if (range.To.Value + 1 < uploadable.Length)
                return new UploadChunkResponse { UploadSucceeded = true, NextExpectedRange = $"{range.To.Value + 1}-" };
            File.SetLastWriteTimeUtc(session.Part, (session.Modified ?? DateTimeOffset.UtcNow).UtcDateTime);
            File.Move(session.Part, session.Target, true);
            return new UploadChunkResponse { UploadSucceeded = true };
        }

        public Task<UploadResult<T>> GetUploadStatusAsync<T>()
        {
            return Task.FromResult(new UploadResult<T>());
        }
    }
}
