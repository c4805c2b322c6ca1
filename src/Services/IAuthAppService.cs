namespace PTM2.Services
{
    /// <summary>
    /// Contract for starting the authenticator app, passing the BankID auto start token during
    /// login.
    /// </summary>
    public interface IAuthAppService
    {
        /// <summary>
        /// Check if app exists
        /// </summary>
        /// <returns>true if app exists</returns>
        bool AppExists();

        /// <summary>
        /// Launch authenticator app
        /// </summary>
        /// <param name="autoStartToken">bankID auto start token</param>
        /// <returns>true if app is launched successfully</returns>
        bool LaunchApp(string autoStartToken);
    }
}
