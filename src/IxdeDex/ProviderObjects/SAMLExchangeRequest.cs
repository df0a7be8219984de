/*
 * JSON body that trades a SAML assertion for tokens, stating the response type and grant type
 * requested.
 */
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class SAMLExchangeRequest
    {
        [JsonProperty("responseType")]
        public string responseType { get; set; }

        [JsonProperty("assertion")]
        public string assertion { get; set; }

        [JsonProperty("grantType")]
        public string grantType { get; set; }
    }
}
