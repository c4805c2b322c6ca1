/*
 * Backs the account screen: it shows the current account's email and region as bindable text and
 * images, and turns taps into commands that confirm with a popup before acting. Logout and account
 * deletion both go through AccountManager and, on success, reset navigation to the landing page.
 * Tapping the EULA text pushes the EULA view with accept and decline handlers. Declining is
 * treated as a request to delete the account and takes the same confirm, delete, then
 * error-or-reset path as the delete button. Every region and email property reads
 * AccountManager.Current on each get rather than caching it.
 */
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Views;
using PTM2.Views.AccountCreation;
using System.Windows.Input;
using Command = Microsoft.Maui.Controls.Command;

namespace PTM2.ViewModels
{
    public class AccountViewModel : BaseViewModel
    {
        private readonly AccountManager _accountManager;
        private readonly UIServices _services;

        /// <summary>
        /// Commands are created once here for the view to bind to. Each wraps an async void
        /// handler, so the command returns to its caller as soon as the handler reaches its first
        /// await.
        /// </summary>
        public AccountViewModel(AccountManager accountManager, UIServices services)
        {
            _accountManager = accountManager;
            _services = services;

            SavedInfoTextPressed = new Command(OnSavedInfoTextPressed);
            LogoutButtonPressed = new Command(OnLogoutButtonPressed);
            DeleteAccountPressed = new Command(OnDeleteAccountPressed);

            EulaTextPressed = new Command(OnEulaTextPressed);
        }

        public ICommand SavedInfoTextPressed { get; private set; }
        public ICommand LogoutButtonPressed { get; private set; }
        public ICommand DeleteAccountPressed { get; private set; }

        public ICommand EulaTextPressed { get; private set; }

        public string Email => _accountManager.Current.Email;
        /// <summary>
        /// HasEmail is false for both null and empty email, so an account created with Email = ""
        /// gives false.
        /// </summary>
        public bool HasEmail => !string.IsNullOrEmpty(_accountManager.Current.Email);

        private async void OnSavedInfoTextPressed()
        {
            await _services.Navigation.PushPage(new SavedUserInfoView());
        }

        private async void OnEulaTextPressed()
        {
            // Hands the two handlers below to EulaView as its accept and decline callbacks.
            await _services.Navigation.PushPage(new EulaView(true, true, OnEulaAcceptButtonPressed, OnEulaDeclineButtonPressed));
        }

        private void OnEulaAcceptButtonPressed()
        {
        }

        private async void OnEulaDeclineButtonPressed()
        {
            // Declining the EULA asks whether to go on; choosing the accept button returns true
            // and deletes the account from the cloud, the same path OnDeleteAccountPressed takes.
            var accept = await UIServices.DisplayAlert("", AppResources.EulaView_Popup_Message, AppResources.EulaView_Popup_Button_Accept, AppResources.EulaView_Popup_Button_Cancel);

            if (accept)
            {
                // DeleteFromCloud reports the outcome as a bool. On false the user stays here and
                // sees an error popup; on true the navigation stack is reset to the landing page.
                var success = await _accountManager.DeleteFromCloud();

                if (!success)
                { 
                    await UIServices.DisplayAlert(AppResources.AccountView_Popup_Title_Error, AppResources.AccountView_Popup_Message_Error, AppResources.AccountView_Popup_Button_Error);
                }
                else
                {
                    _services.Navigation.ResetToLandingPage();
                }
            }
        }

        /// <summary>
        /// Maps the region to a map image file name; any region other than Row or Usa yields an
        /// empty string.
        /// </summary>
        public string AccountRegion
        {
            get
            {
                return _accountManager.Current.AccountRegion switch
                {
                    ApiRegion.Row => "map_row.png",
                    ApiRegion.Usa => "map_usa.png",
                    _ => "",
                };
            }
        }

        public string AccountRegionLabel
        {
            get
            {
                return _accountManager.Current.AccountRegion switch
                {
                    ApiRegion.Row => AppResources.Region_RestOfTheWorld,
                    ApiRegion.Usa => AppResources.Region_USA,
                    _ => "",
                };
            }
        }

        /// <summary>
        /// Row maps to the EU data-location text; any other region besides Usa gives an empty
        /// string.
        /// </summary>
        public string DataStorageLocation
        {
            get
            {
                return _accountManager.Current.AccountRegion switch
                {
                    ApiRegion.Row => AppResources.AccountView_Label_DataLocationEu,
                    ApiRegion.Usa => AppResources.AccountView_Label_DataLocationUsa,
                    _ => "",
                };
            }
        }

        private async void OnLogoutButtonPressed()
        {
            // Logout is awaited before navigation resets, so the landing page appears only after
            // the account manager has finished logging out.
            var accept = await UIServices.DisplayAlert("", AppResources.AccountView_Popup_Message_Logout, AppResources.AccountView_Popup_Button_Logout, AppResources.AccountView_Popup_Button_Cancel);

            if (accept)
            {
                await _accountManager.Logout();
                _services.Navigation.ResetToLandingPage();
            }
        }

        private async void OnDeleteAccountPressed()
        {
            // Same confirm-then-delete flow as declining the EULA, but with its own header,
            // message and button text.
            var accept = await UIServices.DisplayAlert(AppResources.AccountView_Popup_Header_DeleteAccount, AppResources.AccountView_Popup_Message_DeleteAccount, AppResources.AccountView_Popup_Button_DeleteAccount, AppResources.AccountView_Popup_Button_Cancel);

            if (accept)
            {
                var success = await _accountManager.DeleteFromCloud();

                if (!success)
                { 
                    await UIServices.DisplayAlert(AppResources.AccountView_Popup_Title_Error, AppResources.AccountView_Popup_Message_Error, AppResources.AccountView_Popup_Button_Error);
                }
                else
                {
                    _services.Navigation.ResetToLandingPage();
                }
            }
        }
    }
}
