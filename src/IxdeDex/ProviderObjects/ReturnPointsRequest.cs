/*
 * JSON body that returns points for a partner transaction on an account, sent flat with no wrapper
 * object, unlike the redemption request.
 */
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class ReturnPointsRequest
    {
        [JsonProperty("partnerTransactionNumber")]
        public string partnerTransactionNumber { get; set; }

        [JsonProperty("partnerTransactionDescription")]
        public string partnerTransactionDescription { get; set; }

        [JsonProperty("accountNumber")]
        public string accountNumber { get; set; }
    }
}
