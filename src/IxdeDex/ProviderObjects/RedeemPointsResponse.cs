/*
 * Maps a redemption reply: the account number, a list of redemption details, each tying an order
 * number and redeemed points to an item code and a partner transaction number, and any errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class RedeemPointsResponse
    {
        [JsonProperty("accountNumber")]
        public string accountNumber { get; set; }

        [JsonProperty("redemptions")]
        public List<RedemptionDetails> redemptions { get; set; }

        [JsonProperty("errors")]
        public List<ErrorResponse> errors { get; set; }
    }

    public class RedemptionDetails
    {
        [JsonProperty("orderNumber")]
        public string orderNumber { get; set; }

        [JsonProperty("itemCode")]
        public string itemCode { get; set; }

        /// <summary>
        /// Points arrive as a string and are not parsed here, so callers must convert them to do
        /// arithmetic.
        /// </summary>
        [JsonProperty("redeemedPoints")]
        public string redeemedPoints { get; set; }

        [JsonProperty("partnerTransactionNumber")]
        public string partnerTransactionNumber { get; set; }
    }
}
