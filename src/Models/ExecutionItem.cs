using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PTM2.Utils;
using SQLite;

namespace PTM2.Models
{
    /// <summary>
    /// A class that stores the basic data that is supposed to be sent to webservices.
    /// This data is stored in a database until is synchronized when possible and
    /// erased after sync if successfully parsed by the server.
    /// This should have all the properties required to log a PT2 execution.
    /// This information is stored in a json string if there's too much types.
    /// </summary>
    public class ExecutionItem
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Local database key only; it is serialized only when not null.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        [JsonProperty(PropertyName = "localId", NullValueHandling = NullValueHandling.Ignore)]
        public int LocalId { get; set; }

        [JsonProperty("programId")]
        public string ProgramId { get; set; }

        [JsonProperty("exerciseId")]
        public string ExerciseId { get; set; }

        /// <summary>
        /// Zero is left out of the JSON, as is a zero offset below.
        /// </summary>
        [JsonProperty(PropertyName = "executedAt", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long ExecutedAt { get; set; }

        [JsonProperty(PropertyName = "dateTimeOffset", DefaultValueHandling = DefaultValueHandling.Ignore)]
        /// <summary>
        /// Timezone hours as the server will not have this timezone
        /// after receiving the execution.
        /// </summary>
        public long DateTimeOffset { get; set; }

        [JsonProperty("properties")]
        public string Properties { get; set; }

        [JsonProperty("fdNumber")]
        public string FdNumber { get; set; }

        /// <summary>
        /// Properties holds a JSON object string; a missing key, an empty string or unparseable
        /// JSON all give default(T).
        /// </summary>
        public T GetProperty<T>(string propertyName)
        {
            if (Properties != null && Properties.Length > 0)
            {
                JObject json = null;

                try
                {
                    json = JObject.Parse(Properties);
                }
                catch (JsonReaderException e)
                {
                    DebugUtilities.DebugLog("Failed to parse execution properties. " + e.Message);
                    return default;
                }

                if (json.ContainsKey(propertyName))
                {
                    // Value<T> can still throw if the stored token cannot convert to T.
                    return json[propertyName].Value<T>();
                }
            }

            return default;
        }

        /// <summary>
        /// Returns null on unparseable JSON but an empty list when there are no properties.
        /// </summary>
        public List<string> GetAllPropertyNames()
        {
            List<string> list = new List<string>();
            if (Properties != null && Properties.Length > 0)
            {
                JObject json = null;

                try
                {
                    json = JObject.Parse(Properties);
                }
                catch (JsonReaderException e)
                {
                    DebugUtilities.DebugLog("Failed to parse execution properties. " + e.Message);
                    return null;
                }

                foreach (JProperty property in json.Properties())
                {
                    list.Add(property.Name);
                }
            }

            return list;
        }

        /// <summary>
        /// Each value is the token's string form, so nested objects come back as JSON text.
        /// </summary>
        public List<Tuple<string, string>> GetProperties()
        {
            List<Tuple<string, string>> list = new List<Tuple<string, string>>();
            if (Properties != null && Properties.Length > 0)
            {
                JObject json = null;

                try
                {
                    json = JObject.Parse(Properties);
                }
                catch (JsonReaderException e)
                {
                    DebugUtilities.DebugLog("Failed to parse execution properties. " + e.Message);
                    return null;
                }

                foreach (JProperty property in json.Properties())
                {
                    list.Add(Tuple.Create(property.Name, property.Value.ToString()));
                }
            }

            return list;
        }

        /// <summary>
        /// Comparer for executions.
        /// </summary>
        public class ExecutionComparer : IEqualityComparer<ExecutionItem>
        {
            /// <summary>
            /// Two executions without an Id compare equal to each other.
            /// </summary>
            public bool Equals(ExecutionItem a, ExecutionItem b)
            {
                return a?.Id == b?.Id;
            }

            public int GetHashCode(ExecutionItem exe)
            {
                return exe.Id == null ? 0 : exe.Id.GetHashCode();
            }
        }
    }
}
