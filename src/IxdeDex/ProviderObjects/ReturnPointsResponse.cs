/*
 * Maps a points-return reply: the account and partner transaction it concerns, a list of refunds
 * that each give an order number and redeemed points, and any errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class ReturnPointsResponse
    {
        [JsonProperty("accountNumber")]
        public string accountNumber { get; set; }

        [JsonProperty("partnerTransactionNumber")]
        public string partnerTransactionNumber { get; set; }

        [JsonProperty("refund")]
        public List<Refund> refund { get; set; }

        [JsonProperty("errors")]
        public List<ErrorResponse> errors { get; set; }
    }

    public class Refund
    {
        [JsonProperty("orderNumber")]
        public string orderNumber { get; set; }


        /// <summary>
        /// Kept as a string, as in the redemption details.
        /// </summary>
        [JsonProperty("redeemedPoints")]
        public string redeemedPoints { get; set; }
    }
}
