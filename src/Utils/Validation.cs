using System.Text.RegularExpressions;

namespace PTM2.Utils
{
    public static class Validation
    {
        private const int MinimumPasswordLength = 6;

        /// <summary>
        /// One @ with a name before it and a domain with a dot after it, no spaces.
        /// </summary>
        public static bool EmailAddressIsValid(string? email)
        {
            return email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static bool PasswordIsValid(string? password)
        {
            return password?.Length >= MinimumPasswordLength;
        }
    }
}
