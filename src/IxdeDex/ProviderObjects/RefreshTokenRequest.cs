/*
 * JSON body for a token refresh, pairing the refresh token with a grant type.
 */
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class RefreshTokenRequest
    {
        [JsonProperty("refreshToken")]
        public string refreshToken { get; set; }

        [JsonProperty("grantType")]
        public string grantType { get; set; }
    }
}
