/*
 * Shape of a JSON document holding execution items and a last-modified number.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PTM2.Models
{
    public class ExecutionList
    {
        /// <summary>
        /// Zero is omitted when writing JSON and filled in when the key is absent.
        /// </summary>
        [JsonProperty(PropertyName = "lastModified", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public long LastModified { get; set; }

        [JsonProperty(PropertyName = "items")]
        public List<ExecutionItem> Items { get; set; } = new();
    }
}
