/*
 * Shows the user a localized prompt about contacting support. Only when the user accepts does it
 * open a mail composer with a localized subject, addressed to the support constant. The prompt
 * goes through UIServices, so it appears on the current page on the main thread.
 */
using PTM2.Localizations;
using PTM2.Services.Collections;

namespace PTM2.Utils
{
    public static class SupportRequest
    {
        private const string SupportEmailAddress = "support@example.com";

        /// <summary>
        /// Asks the user, then opens the mail app with a message to support.
        /// </summary>
        public static async Task SendEmailToSupport()
        {
            bool accepted = await UIServices.DisplayAlert(
                AppResources.App_Popup_ContactSupport_Title,
                AppResources.App_Popup_ContactSupport_Message,
                AppResources.App_Popup_ContactSupport_Accept,
                AppResources.App_Popup_ContactSupport_Cancel);
            if (!accepted)
                return;

            await Email.Default.ComposeAsync(new EmailMessage
            {
                Subject = AppResources.App_Popup_ContactSupport_EmailTitle,
                To = [SupportEmailAddress]
            });
        }
    }
}
