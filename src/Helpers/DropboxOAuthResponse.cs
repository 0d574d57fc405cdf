using System;
using Newtonsoft.Json;
using SQLite;

namespace SubTotal {
    [Preserve (AllMembers = true)]
    public class DropboxOAuthReponse {
        /// <summary>
        /// Contains the Access Token.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Contains the Dropbox user's UID.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Contains the optional state value that you specified in your requests. Will be null if not used.
        /// </summary>
        public object State { get; set; }

        /// <summary>
        /// Contains the token type. Will be 'Bearer'.
        /// </summary>
        public string TokenType { get; set; }

        /// <summary>
        /// Contains the user's Refresh Token.
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Contains expiration date/time of the Access Token.
        /// </summary>
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// Contains the scope that was granted for the Access Token.
        /// </summary>
        public string[] ScopeList { get; set; }
    }

    /// <summary>
    /// Members are filled only by reflection during JSON deserialization, so they are preserved
    /// from linker removal.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class DropboxRefreshTokenReponse {
        /// <summary>
        /// Names match the JSON fields exactly; renaming to PascalCase without JsonProperty would
        /// stop them from binding.
        /// </summary>
        public string token_type { get; set; }
        public string access_token { get; set; }
        /// <summary>
        /// Lifetime in seconds per OAuth; stays 0 when absent, as in an error response.
        /// </summary>
        public int expires_in { get; set; }
        public string error_description { get; set; }
    }
}
