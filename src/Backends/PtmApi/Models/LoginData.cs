/*
 * JSON shapes exchanged with the API, mapped by Newtonsoft.Json attributes onto their wire names.
 * The internal types are request and response bodies built or read by PtmApi. PtmProgram and
 * UserData are public. Required and null-handling settings decide which keys must appear and
 * whether null values are written or dropped.
 */
using Newtonsoft.Json;

namespace PTM2.Backends.PtmApi.Models
{
    internal class SessionData()
    {
        [JsonProperty(PropertyName = "sessionId")]
        public string SessionId { get; set; }
    }

    internal class EmailData()
    {
        /// <summary>
        /// Required.Always makes Json.NET reject a missing or null email on reading and refuse a
        /// null one on writing, so callers must supply an address.
        /// </summary>
        [JsonProperty(PropertyName = "email", Required = Required.Always)]
        public string Email { get; set; }
    }
    
    internal class ProgramList()
    {
        /// <summary>
        /// Stays null when the reply has no programs key; GetPrograms treats that as an empty list.
        /// </summary>
        [JsonProperty(PropertyName = "programs")]
        public PtmProgram[] Programs { get; set; }
    }

    internal class UserCreateData()
    {
        [JsonProperty(PropertyName = "email", Required = Required.Always)]
        public string Email { get; set; }

        /// <summary>
        /// AllowNull means the key must be present but may hold null, so a signup without a
        /// password still sends an explicit null.
        /// </summary>
        [JsonProperty(PropertyName = "password", Required = Required.AllowNull)]
        public string Password { get; set; }

        [JsonProperty(PropertyName = "language", Required = Required.Always)]
        public string Language { get; set; }
        
        /// <summary>
        /// Being a plain long, this is always written; Signup never sets it, so it goes out as 0.
        /// </summary>
        [JsonProperty(PropertyName = "eulaAcceptedTimestamp", Required = Required.AllowNull)]
        public long EulaAcceptedTimestamp { get; set; }
    }

    internal class LinkAccountRequest()
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        
        /// <summary>
        /// Include writes the key even when it is null, so LinkAccount called without a password
        /// still sends a password field holding null.
        /// </summary>
        [JsonProperty("password", NullValueHandling = NullValueHandling.Include)]  
        public string Password { get; set; }
    }

    /// <summary>
    /// GetPrograms copies only Guid, ValidFromUtc and ValidToUtc from each entry into
    /// ProgramMetaData.
    /// </summary>
    public class PtmProgram
    {
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "exerciseCount")]
        public int ExerciseCount { get; set; }

        [JsonProperty(PropertyName = "lastUpdate")]
        public DateTime LastUpdate { get; set; }

        [JsonProperty(PropertyName = "printTemplateName")]
        public string PrintTemplateName { get; set; }

        [JsonProperty(PropertyName = "validFromUtc")]
        public DateTime ValidFromUtc { get; set; }

        [JsonProperty(PropertyName = "validToUtc")]
        public DateTime ValidToUtc { get; set; }

        [JsonProperty(PropertyName = "status")]
        public int Status { get; set; }

        [JsonProperty(PropertyName = "previous_Guid")]
        public string PreviousGuid { get; set; }

        [JsonProperty(PropertyName = "iid")]
        public int IID { get; set; }

        [JsonProperty(PropertyName = "accessRights")]
        public int AccessRights { get; set; }

        [JsonProperty(PropertyName = "visibility")]
        public int Visibility { get; set; }

        [JsonProperty(PropertyName = "authorId")]
        public int AuthorId { get; set; }

        [JsonProperty(PropertyName = "authorOrganizationId")]
        public int AuthorOrganizationId { get; set; }

        [JsonProperty(PropertyName = "authorCultureTag")]
        public string AuthorCultureTag { get; set; }

        [JsonProperty(PropertyName = "authorUtcOffsetTag")]
        public int AuthorUtcOffsetTag { get; set; }
    }

    /// <summary>
    /// Used both to read the profile and as the PUT body in UpdateUserInfo. Strings marked Ignore
    /// are left out when null, so an update carries only the strings that were set. The bools and
    /// the timestamp have no such setting and are always written.
    /// </summary>
    public class UserData
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string? Id { get; set; }

        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string? Email { get; set; }

        [JsonProperty("emailVerified")]
        public bool EmailVerified { get; set; }

        [JsonProperty("language", NullValueHandling = NullValueHandling.Ignore)]
        public string? Language { get; set; }

        [JsonProperty("hasPassword")]
        public bool HasPassword { get; set; }

        /// <summary>
        /// UpdateUserInfo never copies the password fields, so with Ignore they are left out of its
        /// request.
        /// </summary>
        [JsonProperty("oldPassword", NullValueHandling = NullValueHandling.Ignore)]
        public string? OldPassword { get; set; }

        [JsonProperty("newPassword", NullValueHandling = NullValueHandling.Ignore)]
        public string? NewPassword { get; set; }

        [JsonProperty("eulaAcceptedTimestamp")]
        public long EulaAcceptedTimestamp { get; set; }

        [JsonProperty("org", NullValueHandling = NullValueHandling.Ignore)]
        public string? Organisation { get; set; }

        [JsonProperty("site", NullValueHandling = NullValueHandling.Ignore)]
        public string? Site { get; set; }
    }
}
