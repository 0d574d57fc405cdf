// Replacement for Dropbox.Api (the calls DropboxHelper makes): PKCE sign-in whose code names the user; files in $STANDIN_CLOUD/dropbox/<user>/, client_modified = file time.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dropbox.Api.Auth;
using Dropbox.Api.Files;
using Dropbox.Api.Stone;
using StandIn.Cloud;

namespace Dropbox.Api
{
    public enum OAuthResponseType
    {
        Token,
        Code
    }

    public enum TokenAccessType
    {
        Legacy,
        Online,
        Offline
    }

    public class OAuth2Response
    {
        public string AccessToken { get; internal set; }
        public string RefreshToken { get; internal set; }
        public string TokenType { get; internal set; }
        public DateTime? ExpiresAt { get; internal set; }
        public string[] ScopeList { get; internal set; }
    }

    public class PKCEOAuthFlow
    {
        string[] scopes;

        public Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, string redirectUri = null, TokenAccessType tokenAccessType = TokenAccessType.Legacy, string[] scopeList = null)
        {
            scopes = scopeList;
            return new Uri("https://www.dropbox.com/oauth2/authorize?response_type=" + oauthResponseType.ToString().ToLowerInvariant()
                + "&client_id=" + Uri.EscapeDataString(clientId) + "&redirect_uri=" + Uri.EscapeDataString(redirectUri ?? "")
                + "&token_access_type=" + tokenAccessType.ToString().ToLowerInvariant() + "&scope=" + Uri.EscapeDataString(string.Join(" ", scopeList ?? new string[0])));
        }

        // the stand-in sign-in page's code is the name of the user who signed in
        public async Task<OAuth2Response> ProcessCodeFlowAsync(string code, string appKey, string redirectUri = null, HttpClient httpClient = null)
        {
            return await Task.Run(() => new OAuth2Response
            {
                AccessToken = CloudStore.Issue("dropbox", code),
                RefreshToken = CloudStore.Issue("dropbox", code),
                TokenType = "bearer",
                ExpiresAt = DateTime.Now.AddHours(4),
                ScopeList = scopes
            }).ConfigureAwait(false);
        }
    }

    public class DropboxClientConfig
    {
        public HttpClient HttpClient { get; set; }
    }

    public class DropboxClient : IDisposable
    {
        public DropboxClient(string oauth2AccessToken, DropboxClientConfig config)
        {
            Users = new global::Dropbox.Api.Users.UsersUserRoutes(oauth2AccessToken);
            Files = new FilesUserRoutes(oauth2AccessToken);
        }

        public global::Dropbox.Api.Users.UsersUserRoutes Users { get; }
        public FilesUserRoutes Files { get; }

        public void Dispose()
        {
        }

        internal static string UserOf(string accessToken)
        {
            return CloudStore.UserOf("dropbox", accessToken) ?? throw new AuthException(new AuthError { IsInvalidAccessToken = true });
        }
    }

    public class AuthException : Exception
    {
        internal AuthException(AuthError error) : base("invalid_access_token/")
        {
            ErrorResponse = error;
        }

        public AuthError ErrorResponse { get; }
    }

    public class RateLimitException : Exception
    {
        public int RetryAfter { get; }
    }

    public class ApiException<TError> : Exception
    {
        internal ApiException(TError error, string message) : base(message)
        {
            ErrorResponse = error;
        }

        public TError ErrorResponse { get; }
    }
}

namespace Dropbox.Api.Auth
{
    public class AuthError
    {
        public bool IsInvalidAccessToken { get; internal set; }
        public bool IsExpiredAccessToken { get; internal set; }
    }
}

namespace Dropbox.Api.Stone
{
    public interface IDownloadResponse<TResponse> : IDisposable
    {
        Task<byte[]> GetContentAsByteArrayAsync();
    }
}

namespace Dropbox.Api.Users
{
    public class FullAccount
    {
        public string Email { get; internal set; }
    }

    public class UsersUserRoutes
    {
        readonly string accessToken;

        internal UsersUserRoutes(string accessToken)
        {
            this.accessToken = accessToken;
        }

        public async Task<FullAccount> GetCurrentAccountAsync()
        {
            return new FullAccount { Email = await Task.Run(() => DropboxClient.UserOf(accessToken)).ConfigureAwait(false) };
        }
    }
}

namespace Dropbox.Api.Files
{
    public class WriteMode
    {
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class Metadata
    {
        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FileMetadata : Metadata
    {
        internal FileMetadata(string file)
        {
            ClientModified = File.GetLastWriteTimeUtc(file);
            Size = (ulong)new FileInfo(file).Length;
        }

        public DateTime ClientModified { get; }
        public ulong Size { get; }
    }

    public class LookupError
    {
        public bool IsNotFound { get; internal set; }
    }

    public class GetMetadataError
    {
        internal GetMetadataError(LookupError value)
        {
            AsPath = new Path { Value = value };
        }

        public bool IsPath => AsPath != null;
        public Path AsPath { get; }

        public class Path
        {
            public LookupError Value { get; internal set; }
        }
    }

    public class DownloadError
    {
    }

    public class UploadError
    {
        public Path AsPath { get; }

        public class Path
        {
            public UploadWriteFailed Value { get; }
        }
    }

    public class UploadWriteFailed
    {
        public WriteError Reason { get; }
    }

    public class WriteError
    {
        public bool IsInsufficientSpace { get; }
    }

    public class FilesUserRoutes
    {
        readonly string accessToken;

        internal FilesUserRoutes(string accessToken)
        {
            this.accessToken = accessToken;
        }

        string Locate(string path)
        {
            return CloudStore.Resolve(CloudStore.Folder("dropbox", DropboxClient.UserOf(accessToken)), path);
        }

        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode, bool autorename, DateTime? clientModified, bool mute, object propertyGroups, bool strictConflict, Stream body)
        {
            string file = await Task.Run(() => Locate(path)).ConfigureAwait(false);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            string part = file + ".upload-" + Guid.NewGuid().ToString("N");
            using (FileStream stream = File.Create(part))
            {
                await body.CopyToAsync(stream).ConfigureAwait(false);
            }
            DateTime modified = clientModified ?? DateTime.UtcNow;
            File.SetLastWriteTimeUtc(part, modified.Kind == DateTimeKind.Local ? modified.ToUniversalTime() : DateTime.SpecifyKind(modified, DateTimeKind.Utc));
            File.Move(part, file, true);
            return new FileMetadata(file);
        }

        public async Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            string file = await Task.Run(() => Locate(path)).ConfigureAwait(false);
            if (!File.Exists(file))
                throw new ApiException<DownloadError>(new DownloadError(), "path/not_found/");
            return new DownloadResponse(await File.ReadAllBytesAsync(file).ConfigureAwait(false));
        }

        public async Task<Metadata> GetMetadataAsync(string path)
        {
            string file = await Task.Run(() => Locate(path)).ConfigureAwait(false);
            if (File.Exists(file))
                return new FileMetadata(file);
            if (Directory.Exists(file))
                return new Metadata();
            throw new ApiException<GetMetadataError>(new GetMetadataError(new LookupError { IsNotFound = true }), "path/not_found/");
        }

        class DownloadResponse : IDownloadResponse<FileMetadata>
        {
            readonly byte[] content;

            internal DownloadResponse(byte[] content)
            {
                this.content = content;
            }

            public Task<byte[]> GetContentAsByteArrayAsync()
            {
                return Task.FromResult(content);
            }

            public void Dispose()
            {
            }
        }
    }
}
