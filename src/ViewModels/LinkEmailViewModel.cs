/*
 * Drives a screen that attaches an email address to the signed-in account, either as a new address
 * or by signing in to an existing account. One private Mode value decides which panel is visible,
 * and every change of it goes through SetVisibleUI. SetVisibleUI fades the old panel out, switches
 * the mode, raises change notifications for every Show flag and the derived text, and then fades
 * the new panel in. The form commands fill Email and Password, and OnConfirm sends them with
 * PtmApi.LinkAccount on a background task. The result of that call moves the screen to the Success
 * or Failure panel, while Continue, Logout and the password-reset command leave the screen or show
 * alerts.
 */
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using PTM2.Backends.PtmApi;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Utils;
using PTM2.Views;
using System.Threading;
using PTM2.Localizations;

namespace PTM2.ViewModels
{
    public class LinkEmailViewModel : BaseViewModel
    {
        private readonly UIServices _services;
        private readonly AccountManager _account;
        private readonly PtmApi _ptmApi;

        public ICommand AddEmailPressed { get; private set; }
        public ICommand UseExistingAccountPressed { get; private set; }
        public ICommand ConfirmPressed { get; private set; }
        public ICommand BackPressed { get; private set; }
        public ICommand ContinuePressed { get; private set; }
        public ICommand LogoutPressed { get; private set; }
        public ICommand ForgotPasswordPressed { get; }

        /// <summary>
        /// Set from outside after construction; until then the fade helpers find no panels, so only
        /// the mode and the bindings change.
        /// </summary>
        public LinkEmailView View { get; set; }

        // Cache enum, needed inside code at startup when View does not exist yet.
        private Mode visibleUI;


        public LinkEmailViewModel(
            UIServices services,
            AccountManager account,
            PtmApi ptmApi)
        {
            _services               = services;
            _account                = account;
            _ptmApi                 = ptmApi;
            AddEmailPressed         = new Command(OnAddEmail);
            UseExistingAccountPressed = new Command(OnUseExistingAccount);
            ConfirmPressed          = new Command(OnConfirm);
            BackPressed             = new Command(OnBack);
            ContinuePressed         = new Command(OnContinue);
            LogoutPressed           = new Command(OnLogout);
            ForgotPasswordPressed   = new Command(OnForgotPassword);
        }


        /// <summary>
        /// Selection is the first member and so the default value of visibleUI, which means the
        /// screen starts on the choice panel without any call to SetVisibleUI.
        /// </summary>
        private enum Mode
        {
            Selection,
            AddEmail,
            UseExisting,
            Pending,
            Failure,
            Success
        }

        /// <summary> Sets properties that determine which content is displayed in the UI. </summary>
        private void SetVisibleUI(Mode value)
        {
            // The switch is posted to the main thread because some callers, such as the failure
            // timer, run elsewhere; the fades and notifications then all run on the UI thread in
            // order.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Animate out the old UI first...
                await AnimateOut(visibleUI);

                // The mode changes only after the fade-out has finished, so the fade-out works on
                // the old panel and the notifications below describe the new one.
                visibleUI = value;
                OnPropertyChanged(nameof(ShowSelection));
                OnPropertyChanged(nameof(ShowAddEmailForm));
                OnPropertyChanged(nameof(ShowLoginForm));
                OnPropertyChanged(nameof(ShowLoading));
                OnPropertyChanged(nameof(ShowFailure));
                OnPropertyChanged(nameof(ShowSuccess));
                // CanContinue reads the mode, so a mode change can enable or disable Continue even
                // when Email and Password are unchanged.
                OnPropertyChanged(nameof(CanContinue));
                // FailureText has no notifying setter, so this notification is what carries the
                // message chosen in OnConfirm to the view.
                OnPropertyChanged(nameof(FailureText));

                // ...and animate in the new UI afterwards.
                await AnimateIn(visibleUI);
            });
        }

        public bool ShowSelection => visibleUI == Mode.Selection;
        public bool ShowAddEmailForm => visibleUI == Mode.AddEmail;
        public bool ShowLoginForm => visibleUI == Mode.UseExisting;
        public bool ShowLoading => visibleUI == Mode.Pending;
        public bool ShowFailure => visibleUI == Mode.Failure;
        public bool ShowSuccess => visibleUI == Mode.Success;


        public string Email
        {
            get => email;
            set
            {
                string sanitized = value ?? "";
                email = sanitized.Trim();
                OnPropertyChanged(nameof(Email));
                // CanContinue depends on the address, so the button state is refreshed on every
                // edit.
                OnPropertyChanged(nameof(CanContinue));
            }
        }

        public string Password
        {
            get => password;
            set
            {
                // Unlike Email, the password is stored as typed, with no trimming and no null
                // replacement.
                password = value;
                OnPropertyChanged(nameof(Password));
                OnPropertyChanged(nameof(CanContinue));
            }
        }

        public bool CanContinue
        {
            get
            {
                // In the add-email form only the address must pass validation; in the
                // existing-account form both address and password must pass; every other mode
                // returns false.
                if (visibleUI == Mode.AddEmail)
                {
                    return Validation.EmailAddressIsValid(email);
                }
                else if (visibleUI == Mode.UseExisting)
                {
                    bool passwordMatch  = Validation.PasswordIsValid(password);
                    bool emailMatch     = Validation.EmailAddressIsValid(email);
                    return emailMatch && passwordMatch;
                }
                else return false;
            }
        }

        public string FailureText { get; set; }

        private void OnAddEmail()
        {
            SetVisibleUI(Mode.AddEmail);
        }

        private void OnUseExistingAccount()
        {
            SetVisibleUI(Mode.UseExisting);
        }

        private void OnBack()
        {
            SetVisibleUI(Mode.Selection);
        }

        private void OnFailure()
        {
            SetVisibleUI(Mode.Failure);
        }

        private void OnSuccess()
        {
            SetVisibleUI(Mode.Success);
        }

        private string email = "";
        private string password = "";
        /// <summary>
        /// Holds the one-shot timer that OnConfirm creates outside the two form modes; a later
        /// confirm replaces the reference.
        /// </summary>
        private Timer? failureTimer;

        private void OnContinue()
        {
            // Leaves this screen by resetting navigation to the login page instead of going back.
            _services.Navigation.ResetToLoginPage();
        }

        private void OnLogout()
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Logout is awaited first, so the landing page appears only after Logout has
                // completed.
                await _account.Logout();
                _services.Navigation.ResetToLandingPage();
            });
        }

        private void OnConfirm()
        {
            string? email = null;
            string? password = null;

            // The visible mode chooses the request: the add-email form sends only the address with
            // a null password, and the login form sends address and password. Each branch also
            // picks the failure message shown if linking fails.
            if (visibleUI == Mode.AddEmail)
            {
                email       = this.email;
                password    = null;
                FailureText = AppResources.LinkEmailView_Label_Failure;
            }
            else if (visibleUI == Mode.UseExisting)
            {
                email       = this.email;
                // A null password is sent as an empty string, so this branch always passes a
                // non-null password.
                password    = this.password ?? "";
                FailureText = AppResources.LoginView_Popup_Message_LoginFailure;
            }
            else
            {
                // Outside the two form modes no request is sent; the spinner shows and a one-shot
                // Timer switches to Failure after 3000 ms. The field keeps the timer from being
                // collected before it fires.
                failureTimer = new Timer(x => OnFailure(), null, 3000, Timeout.Infinite);
                SetVisibleUI(Mode.Pending); 
                return;
            }

            // The request runs off the UI thread, and its result is posted back to the main
            // thread: true leads to the Success panel and false to the Failure panel.
            _ = Task.Run(async () =>
            {
                bool success = await _ptmApi.LinkAccount(email, password);

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    if (success) OnSuccess();
                    else OnFailure();
                });
            });

            // The spinner is requested right after the request has been started, so it shows while
            // LinkAccount is awaited.
            SetVisibleUI(Mode.Pending);
        }

        /// <summary>
        /// Asks for confirmation before requesting a reset mail for the current Email; an address
        /// that fails validation gets an error alert instead, and no request is made.
        /// </summary>
        private async void OnForgotPassword()
        {
            if (Validation.EmailAddressIsValid(Email))
            {
                if (await UIServices.DisplayAlert(
                    AppResources.LoginView_Popup_Title_Confirm,
                    string.Format(AppResources.LoginView_Popup_Message_ConfirmLinkSend, Email),
                    AppResources.LoginView_Popup_Button_ConfirmSend,
                    AppResources.LoginView_Popup_Button_DeclineSend))
                {
                    EmailAvailability available = await _ptmApi.RequestPasswordReset(Email);

                    // Only Reserved and Error produce a message; any other availability result
                    // ends without further feedback after the confirmation.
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


        /// <summary>
        /// Maps the mode to its panel on the view and fades that panel to transparent over 250 ms;
        /// with no view set, or no matching panel, nothing is animated and the task completes at
        /// once.
        /// </summary>
        private async Task AnimateOut(Mode mode)
        {
            View? outView = null;

            switch (mode)
            {
                case Mode.Selection:        outView = View?.Selection; break;
                case Mode.AddEmail:         outView = View?.AddEmailForm; break;
                case Mode.UseExisting:      outView = View?.LoginForm; break;
                case Mode.Pending:          outView = View?.Spinner; break;
                case Mode.Failure:          outView = View?.Failure; break;
                case Mode.Success:          outView = View?.Success; break;
            }

            if (outView != null)
            {
                await Task.Run(async () =>
                {
                    return await outView.FadeTo(0, 250);
                });
            }
        }

        private async Task AnimateIn(Mode mode)
        {
            View? inView = null;

            switch (mode)
            {
                case Mode.Selection:        inView = View?.Selection; break;
                case Mode.AddEmail:         inView = View?.AddEmailForm; break;
                case Mode.UseExisting:      inView = View?.LoginForm; break;
                case Mode.Pending:          inView = View?.Spinner; break;
                case Mode.Failure:          inView = View?.Failure; break;
                case Mode.Success:          inView = View?.Success; break;
            }

            if (inView != null)
            {
                // Opacity is set to 0 first so the fade always starts from fully transparent, even
                // if the panel was left visible before.
                inView.Opacity = 0;

                await Task.Run(async () =>
                {
                    return await inView.FadeTo(1, 250);
                });
            }
        }
    }
}
