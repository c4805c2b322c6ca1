/*
 * Maps a token response from JSON. Deserialization throws if access_token or expires_in is
 * missing, while refresh_token may be absent. StatusCode is excluded from both JSON and SQLite
 * mapping.
 */
using System.Net;
using Newtonsoft.Json;
using SQLite;

namespace PTM2.Models
{
	public class TokenResponse
	{
		[JsonProperty(PropertyName = "access_token", Required = Required.Always)]
		public string AccessToken { get; set; }

		[JsonProperty(PropertyName = "refresh_token")]
		public string RefreshToken { get; set; }

		[JsonProperty(PropertyName = "expires_in", Required = Required.Always)]
		public int ExpiresIn { get; set; }

        [JsonIgnore]
        [Ignore]
        public HttpStatusCode StatusCode { get; set; }
    }
}
