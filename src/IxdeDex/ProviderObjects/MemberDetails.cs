using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    /// <summary>
    /// The JsonProperty names fix the wire keys, so renaming a C# property leaves the JSON format
    /// unchanged. Every scalar here is a string, so codes and dates pass through as the provider
    /// sends them.
    /// </summary>
    public class MemberDetails
    {
        [JsonProperty("accountNumber")]
        public string accountNumber { get; set; }

        [JsonProperty("status")]
        public string status { get; set; }

        /// <summary>
        /// These lists stay null, not empty, when the key is missing from the reply, so check
        /// before iterating.
        /// </summary>
        [JsonProperty("memberAddresses")]
        public List<MemberAddress> memberAddresses { get; set; }

        [JsonProperty("emailAddresses")]
        public List<EmailAddress> emailAddresses { get; set; }

        [JsonProperty("phoneNumbers")]
        public List<PhoneNumber> phoneNumbers { get; set; }

        /// <summary>
        /// tier and pointSummary are likewise null when absent.
        /// </summary>
        [JsonProperty("tier")]
        public Tier tier { get; set; }

        [JsonProperty("pointSummary")]
        public PointSummary pointSummary { get; set; }

        [JsonProperty("segments")]
        public List<Segment> segments { get; set; }

        /// <summary>
        /// enrollmentDate and closeDate keep whatever date format the provider sends, so parse them
        /// before comparing.
        /// </summary>
        [JsonProperty("enrollmentDate")]
        public string enrollmentDate { get; set; }

        [JsonProperty("title")]
        public string title { get; set; }

        [JsonProperty("firstName")]
        public string firstName { get; set; }

        [JsonProperty("lastName")]
        public string lastName { get; set; }

        [JsonProperty("suffix")]
        public string suffix { get; set; }

        [JsonProperty("enrollmentSource")]
        public string enrollmentSource { get; set; }

        [JsonProperty("closeDate")]
        public string closeDate { get; set; }
    }

    public class MemberAddress
    {
        [JsonProperty("typeCode")]
        public string typeCode { get; set; }

        [JsonProperty("address1")]
        public string address1 { get; set; }

        [JsonProperty("address2")]
        public string address2 { get; set; }

        [JsonProperty("address3")]
        public string address3 { get; set; }

        [JsonProperty("city")]
        public string city { get; set; }

        [JsonProperty("stateCode")]
        public string stateCode { get; set; }

        [JsonProperty("zip")]
        public string zip { get; set; }

        [JsonProperty("countryCode")]
        public string countryCode { get; set; }
    }

    public class EmailAddress
    {
        [JsonProperty("emailAddress")]
        public string emailAddress { get; set; }

        [JsonProperty("emailAddressType")]
        public string emailAddressType { get; set; }
    }

    public class PhoneNumber
    {
        [JsonProperty("phoneNumber")]
        public string phoneNumber { get; set; }

        [JsonProperty("typeCode")]
        public string typeCode { get; set; }

        [JsonProperty("extension")]
        public string extension { get; set; }
    }

    public class Tier
    {
        [JsonProperty("tierCode")]
        public string tierCode { get; set; }

        [JsonProperty("tierName")]
        public string tierName { get; set; }

        [JsonProperty("tierTypeCode")]
        public string tierTypeCode { get; set; }

        [JsonProperty("startDate")]
        public string startDate { get; set; }

        [JsonProperty("endDate")]
        public string endDate { get; set; }

        [JsonProperty("createDate")]
        public string createDate { get; set; }
    }

    /// <summary>
    /// Totals are strings, so a non-numeric value does not fail deserialization. It fails only
    /// where a caller parses it for arithmetic.
    /// </summary>
    public class PointSummary
    {
        [JsonProperty("yearToDateTQPs")]
        public string yearToDateTQPs { get; set; }

        [JsonProperty("yearToDateRedeemed")]
        public string yearToDateRedeemed { get; set; }

        [JsonProperty("points")]
        public List<Point> points { get; set; }
    }

    /// <summary>
    /// The available, earned, redeemed and expired counts are separate strings. Nothing here checks
    /// that they agree with each other.
    /// </summary>
    public class Point
    {
        [JsonProperty("pointTypeCode")]
        public string pointTypeCode { get; set; }

        [JsonProperty("pointCategoryCode")]
        public string pointCategoryCode { get; set; }

        [JsonProperty("description")]
        public string description { get; set; }

        [JsonProperty("pointsAvailable")]
        public string pointsAvailable { get; set; }

        [JsonProperty("pointsEarned")]
        public string pointsEarned { get; set; }

        [JsonProperty("pointsRedeemed")]
        public string pointsRedeemed { get; set; }

        [JsonProperty("pointsExpired")]
        public string pointsExpired { get; set; }

        [JsonProperty("changeDate")]
        public string changeDate { get; set; }

        /// <summary>
        /// Null when the key is absent, as with the other lists.
        /// </summary>
        [JsonProperty("pointExpirations")]
        public List<PointExpiration> pointExpirations { get; set; }
    }

    public class Segment
    {
        [JsonProperty("segmentCode")]
        public string segmentCode { get; set; }

        [JsonProperty("segmentDescription")]
        public string segmentDescription { get; set; }
    }

    /// <summary>
    /// expirationAmount is a string like the other point fields.
    /// </summary>
    public class PointExpiration
    {
        [JsonProperty("expirationDate")]
        public string expirationDate { get; set; }

        [JsonProperty("expirationAmount")]
        public string expirationAmount { get; set; }
    }
}
