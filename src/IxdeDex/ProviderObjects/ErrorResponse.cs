/*
 * Describes one error entry, the element type of the errors list in each response type shown here.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace IxdeDex.ProviderObjects
{
    public class ErrorResponse
    {
        [JsonProperty("code")]
        public string code { get; set; }

        [JsonProperty("fieldName")]
        public string fieldName { get; set; }

        [JsonProperty("message")]
        public string message { get; set; }

        /// <summary>
        /// XmlIgnore keeps this list out of XmlSerializer output, while Newtonsoft still reads and
        /// writes it as JSON.
        /// </summary>
        [JsonProperty("messageParameters")]
        [XmlIgnore]
        public List<string> messageParameters { get; set; }
    }

}
