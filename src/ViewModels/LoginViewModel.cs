/*
 * Runs the login screen: when the page appears it restores a stored session, or otherwise reveals
 * the credential fields so the user can sign in, create an account, reset a password or write to
 * support. Email and Password are not kept here; they are read and written directly on
 * AccountManager.Current, so what the user types becomes the current account data. The
 * controlsEnabled flag gates the screen: while it is false, LoginInProgress is true, the header
 * shows the logging-in text and password reset is refused. Every successful login, by credentials
 * or by token, ends in OnLoggedIn, which refreshes the account and picks the next page. The view
 * model also listens for language change messages so it can re-read its localized header.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PTM2.Backends.PtmApi;
using PTM2.Backends.PtmApi.Models;
using PTM2.Localizations;
using PTM2.Messages;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Utils;
using PTM2.Views;
using PTM2.Views.AccountCreation;

namespace PTM2.ViewModels
{
    public class LoginViewModel : BaseViewModel, IRecipient<LanguageChangedMessage>
    {
        private readonly UIServices _services;
        private readonly AccountManager _account;
        private readonly PtmApi _ptmApi;
        private readonly SQLiteDB _db;

        public ICommand LoginPressed { get; private set; }
        public ICommand CreateAccountPressed { get; private set; }
        public ICommand ForgotPasswordPressed { get; private set; }
        public ICommand ContactSupportPressed { get; private set; }

        public string Email
        {
            // A null email on the current account is shown as an empty string.
            get => _account.Current.Email ?? "";
            set
            {
                _account.Current.Email = value;
                OnPropertyChanged(nameof(Email));
            }
        }

        /// <summary>
        /// Passes straight through to the current account and raises no change notification.
        /// </summary>
        public string Password
        {
            get => _account.Current.Password;
            set => _account.Current.Password = value;
        }

        /// <summary>
        /// Chosen from controlsEnabled, so the header switches to the logging-in text while a
        /// request is running.
        /// </summary>
        public string LoginLabelText => controlsEnabled ? AppResources.LoginView_Header_LogIn : AppResources.LoginView_Header_LoggingIn;

        /// <summary>
        /// Starts false, so the controls stay off and LoginInProgress stays true until OnAppearing
        /// finds no stored session or a login attempt finishes.
        /// </summary>
        private bool controlsEnabled;
        public bool ControlsEnabled
        {
            get => controlsEnabled;
            set
            {
                // Returns early when the value is unchanged, so the dependent properties are
                // notified only on a real change.
                if (controlsEnabled == value) return;
                controlsEnabled = value;
                OnPropertyChanged(nameof(ControlsEnabled));
                OnPropertyChanged(nameof(LoginInProgress));
                OnPropertyChanged(nameof(LoginLabelText));
                OnPropertyChanged("BankIdAvailable");
            }
        }

        /// <summary>
        /// The fields start hidden and are shown only after OnAppearing finds no stored session.
        /// </summary>
        private bool hideFields = true;
        public bool ShowFields
        {
            get => !hideFields;
            set
            {
                // hideFields is the inverse of the value, so equality means a real change. For
                // example, setting true while hideFields is true passes the check and sets
                // hideFields to false; setting true again then returns early.
                if (hideFields != value) return;
                hideFields = !value;
                OnPropertyChanged(nameof(ShowFields));
            }
        }

        public bool LoginInProgress => !controlsEnabled;


        public LoginViewModel(UIServices services, AccountManager account, PtmApi ptmApi, SQLiteDB db)
        {
            _services           = services;
            _account            = account;
            _ptmApi             = ptmApi;
            _db                 = db;
            LoginPressed        = new Command(OnLoginPressed);
            CreateAccountPressed = new Command(async () => await OnCreateAccountPressed());
            ForgotPasswordPressed = new Command(OnForgotPasswordPressed);
            ContactSupportPressed = new Command(async () => await OnContactSupportPressed());

            // Listen to localization changes.
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this);
        }


        /// <summary>
        /// Re-raises the header so that it is read again from the localized resources.
        /// </summary>
        public void RefreshLabels()
        {
            OnPropertyChanged(nameof(LoginLabelText));
        }


        public async void OnLoginPressed()
        {
            // Turned off before the request, so LoginInProgress is true and password reset is
            // refused while the request runs.
            ControlsEnabled = false;

            var (result, region) = await _ptmApi.LoginWithCredentials(Email, Password);

            // A returned region is stored on the current account whatever the login result is.
            if (region.HasValue)
                _account.Current.AccountRegion = region.Value;
            
            // On success, the current locale name is sent to the server before moving on, and the
            // method returns without re-enabling the controls because OnLoggedIn replaces the
            // page.
            if (result == LoginResult.Success)
            {
                // Send user language to server.
                var userData = new UserData { Language = _services.Localization.CurrentLocale.Name };
                await _ptmApi.UpdateUserInfo(userData);

                await OnLoggedIn();
                return;
            }
            else if (result == LoginResult.UnverifiedEmail)
                await _services.Navigation.PushPage<ConfirmAccountView>();
            else if (result == LoginResult.InvalidCredentials)
                await UIServices.DisplayAlert(
                    AppResources.LoginView_Popup_Title_LoginFailure,
                    AppResources.LoginView_Popup_Message_LoginFailure,
                    AppResources.LoginView_Popup_Button);
            else if (result == LoginResult.ConnectionError)
                await UIServices.DisplayAlert(
                    AppResources.LoginView_Popup_Title_LoginFailure,
                    AppResources.LoginView_Popup_Message_ConnectionFailure,
                    AppResources.LoginView_Popup_Button);

            // Every result other than success reaches this line, including results not handled
            // above, so the controls come back on after an unverified email, bad credentials or a
            // connection error.
            ControlsEnabled = true;
        }

        public async Task OnAppearing()
        {
            // Both a stored account and a stored session token are needed to try an automatic
            // login; if either one is missing, the fields are shown instead.
            Account?    account = _db.GetUserAccount();
            TokenResponse? token   = _db.GetSessionToken();

            if (account != null && token != null)
            {
                _account.Current = account;
                OnPropertyChanged(nameof(Email));
                var (result, region) = await _ptmApi.LoginWithToken();

                // A connection error counts as success here, so a user with a stored session can
                // continue while the server cannot be reached. Any other result clears the account
                // and returns to the landing page.
                if (result == LoginResult.Success || result == LoginResult.ConnectionError)
                {
                    if (region.HasValue)
                        _account.Current.AccountRegion = region.Value;

                    await OnLoggedIn();
                }
                else
                {
                    _account.Reset();
                    _services.Navigation.ResetToLandingPage();
                }
            }
            else
            {
                ControlsEnabled = true;
                ShowFields      = true;
            }
        }

        private async Task OnCreateAccountPressed()
        {
            await _services.Navigation.PushPage<CreateAccountView>();
        }

        private async void OnForgotPasswordPressed()
        {
            // Ignored while a login is running.
            if (LoginInProgress) return;

            if (Validation.EmailAddressIsValid(Email))
            {
                if (await UIServices.DisplayAlert(
                    AppResources.LoginView_Popup_Title_Confirm,
                    string.Format(AppResources.LoginView_Popup_Message_ConfirmLinkSend, Email),
                    AppResources.LoginView_Popup_Button_ConfirmSend,
                    AppResources.LoginView_Popup_Button_DeclineSend))
                {
                    EmailAvailability available = await _ptmApi.RequestPasswordReset(Email);

                    if (available == EmailAvailability.Reserved)
                    {
                        await UIServices.DisplayAlert(
                            AppResources.LoginView_Popup_Title_ResetSent,
                            string.Format(AppResources.LoginView_Popup_Message_ResetSent, Email),
                            AppResources.LoginView_Popup_Button);
                    }
                    else if (available == EmailAvailability.Error)
                    {
                        await UIServices.DisplayAlert(
                            AppResources.LoginView_Popup_Title_ResetSendFailure,
                            AppResources.LoginView_Popup_Message_ResetSendFailure,
                            AppResources.LoginView_Popup_Button);
                    }
                }
            }
            else
            {
                await UIServices.DisplayAlert(
                    AppResources.LoginView_Popup_Title_ResetEmailError,
                    AppResources.LoginView_Popup_Message_ResetEmailError,
                    AppResources.LoginView_Popup_Button);
            }
        }

        private static async Task OnContactSupportPressed()
        {
            await SupportRequest.SendEmailToSupport();
        }

        /// <summary>
        /// Refreshes the account after successful login, and changes into the matching page afterwards.
        /// </summary>
        private async Task OnLoggedIn()
        {
            await _account.Refresh();

            // Refresh runs first so these checks use refreshed data. An account with an email but
            // EmailVerified false goes to ConfirmAccountView, an account with no email goes to
            // LinkEmailView, and only a verified email reaches MainPage.
            if (!string.IsNullOrEmpty(_account.Current.Email))
            {
                if (!_account.Current.EmailVerified)
                {
                    _services.Navigation.SetPage<ConfirmAccountView>();
                    return;
                }
            }
            else
            {
                _services.Navigation.SetPage<LinkEmailView>();
                return;
            }

            _services.Navigation.SetPage<MainPage>();
        }

        /// <summary>
        /// Called by the messenger for each LanguageChangedMessage; because the registration is
        /// weak, the messenger does not keep this view model alive.
        /// </summary>
        public void Receive(LanguageChangedMessage message)
        {
            RefreshLabels();
        }
    }
}
