/*
 * Builds the JSON body of a points redemption: a root that wraps a single redemption object, which
 * names the partner transaction and lists the items being redeemed, each with a type, code,
 * quantity and cost.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class RedeemPointsRequest
    {
        [JsonProperty("redemption")]
        public Redemption redemption { get; set; }
    }

    public class Redemption
    {
        [JsonProperty("partnerTransactionNumber")]
        public string partnerTransactionNumber { get; set; }

        [JsonProperty("partnerTransactionDescription")]
        public string partnerTransactionDescription { get; set; }

        [JsonProperty("redemptionItems")]
        public List<RedemptionItem> redemptionItems { get; set; }
    }

    public class RedemptionItem
    {
        [JsonProperty("itemType")]
        public string itemType { get; set; }

        [JsonProperty("itemCode")]
        public string itemCode { get; set; }

        /// <summary>
        /// Quantity and cost are strings, so they go out as JSON strings, e.g. "2" rather than 2,
        /// and the caller must format the values itself.
        /// </summary>
        [JsonProperty("itemQuantity")]
        public string itemQuantity { get; set; }

        [JsonProperty("itemCost")]
        public string itemCost { get; set; }
    }
}
