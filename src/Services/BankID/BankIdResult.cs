using PTM2.Models;

namespace PTM2.Services.BankID
{
    /// <summary>
    /// Outcome of a completed BankID order: the session token the server issued for the user.
    /// </summary>
    public class BankIdResult(TokenResponse token)
    {
        public TokenResponse Token { get; } = token;

        /// <summary>
        /// Gives the token itself (not a subclass), so SQLite stores it in the TokenResponse table.
        /// </summary>
        public static implicit operator TokenResponse(BankIdResult result) => result.Token;
    }
}
