/*
 * Maps the token reply to a SAML exchange: the token type, the access and refresh tokens, a
 * lifetime and any errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class SAMLExchangeResponse
    {
        [JsonProperty("tokenType")]
        public string tokenType { get; set; }

        [JsonProperty("accessToken")]
        public string accessToken { get; set; }

        [JsonProperty("refreshToken")]
        public string refreshToken { get; set; }

        /// <summary>
        /// Read as an int rather than a string, so a missing key leaves it at 0.
        /// </summary>
        [JsonProperty("expiresIn")]
        public int expiresIn { get; set; }

        [JsonProperty("errors")]
        public List<ErrorResponse> errors { get; set; }
    }
}
