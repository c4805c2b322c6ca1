using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using SQLite;

namespace PTM2.Models
{
    /// <summary>
    /// Model for account information.
    /// </summary>
    public class Account
    {
        /// <summary>
        /// Gets or sets the account email.
        /// </summary>
        public string Email { get; set; } = "";

        /// <summary>
        /// Not stored in the SQLite table.
        /// </summary>
        [Ignore]
        public string Password { get; set; } = "";

        /// <summary>
        /// Gets or sets the account identifier, an email or username.
        /// </summary>
        public string Identifier { get; set; } = "";

        /// <summary>
        /// Gets or sets if email is verified.
        /// </summary>
        public bool EmailVerified { get; set; }

        public bool HasPassword { get; set; }

        /// <summary>
        /// Region of the server the account belongs to.
        /// </summary>
        public ApiRegion AccountRegion { get; set; }
    }
}
