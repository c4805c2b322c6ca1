/*
 * Drives BankID sign-in. A tap on OpenApp or UseOtherDevice creates an auth request through the
 * BankID backend, starts it, and then polls it on a background task until its status leaves
 * Pending. Each poll becomes a localized status message and, for the outstanding-transaction hint,
 * a QR code. UI-bound properties are set through MainThread because polling runs off the UI
 * thread. A completed order is exchanged for a token, saved as a RoW account with empty
 * credentials, and leads to the login page; any other end status shows the failure message. Cancel
 * cancels a pending request and waits for the poll task so its own message is the last one shown.
 */
using PTM2.Backends.PtmApi.Models;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.BankID;
using PTM2.Services.Collections;
using PTM2.Utils;
using System.Windows.Input;
using Command = Microsoft.Maui.Controls.Command;

namespace PTM2.ViewModels
{
    public class BankIdViewModel : BaseViewModel
    {

        #region Properties

        /// <summary>
        /// Milliseconds between Collect calls in PollResult, so a pending order is checked about
        /// every 2.5 seconds plus the time each call takes.
        /// </summary>
        private const int POLL_INTERVAL = 2500;

        public ICommand OpenApp { get; private set; }
        public ICommand UseOtherDevice { get; private set; }
        public ICommand Back { get; private set; }
        public ICommand Cancel { get; private set; }

        /// <summary>
        /// The request being handled. CreateRequest sets it, a failed Begin clears it, and OnCancel
        /// reads it to cancel a pending order.
        /// </summary>
        private BankIdAuthRequest? _request;
        /// <summary>
        /// The running PollResult task, kept so OnCancel can wait for it; each new request replaces
        /// it.
        /// </summary>
        private Task? _pollTask;

        private readonly UIServices _services;
        private readonly BackendServices _backends;
        private readonly IAuthAppService _authApp; 
        private readonly AccountManager _accountManager;
        private readonly SQLiteDB _db;

        #endregion

        #region Fields

        private bool _qrCodeVisible;
        private string? _qrCodeValue;

        private bool _bankIdLogoVisible;

        private string statusMessage = "";
        private bool isLoading;
        private bool canCancel;

        private bool rememberLogin;

        #endregion

        #region ViewModel


        public BankIdViewModel(BackendServices backendServices, UIServices services, IAuthAppService authApp, AccountManager accountManager, SQLiteDB db)
        {
            _backends = backendServices;
            _services = services;
            _authApp = authApp;
            _accountManager = accountManager;
            _db = db;
            
            OpenApp = new Command(async () => await OnOpenApp());
            UseOtherDevice = new Command(async () => await OnUseOtherDevice());
            Back = new Command(async () => await OnBackPressed());
            Cancel = new Command(async () => await OnCancel());

            QrCodeVisible = false;
            BankIdLogoVisible = true;

            // Assigning through the property setter also writes the value back to settings and
            // saves them once during construction.
            RememberLogin = _services.Settings.Current.RememberBankIdLogin;

            // Init message with "auth on same client" because the app might be opened soon, this
            // is replaced with a different message if this process is aborted for some reason.
            var textKey = BankIdMessages.GetLocalizationKey(BankIdMessages.UserMessageCodes.RFA20_Message_AuthOnMobile);
            StatusMessage = _services.Localization.NativeOrEnglish(textKey) ?? "";
        }

        public void OnAppearing()
        {
        }

        /// <summary>
        /// Always returns true. While loading, ShowControls is false and the page is not popped.
        /// </summary>
        public async Task<bool> OnBackPressed()
        {
            if (ShowControls)
                await _services.Navigation.PopPage();

            return true;
        }

        private async Task OnCancel()
        {
            // CanCancel is cleared first so a view bound to it can disable cancelling while this
            // method waits below.
            MainThread.BeginInvokeOnMainThread(() => CanCancel = false);

            // Could be in-flight, cancel it.
            if (_request?.Status == OrderStatus.Pending)
                await _request.Cancel();

            // Waits until the poll loop exits, so the cancelled message below is not overwritten
            // by a late status from PollResult. Because the loop waits POLL_INTERVAL between
            // checks, this can take up to about 2.5 seconds plus one Collect call; the UI thread
            // is not held meanwhile, and a failed poll is not rethrown here.
            if (_pollTask != null && !_pollTask.IsCompleted)
                await Task.WhenAny(_pollTask);

            // Runs only after the poll loop has ended. It sets the cancelled message and IsLoading
            // to false; that setter also hides the QR code and shows the logo again.
            MainThread.BeginInvokeOnMainThread(() => {
                var textKey = BankIdMessages.GetLocalizationKey(BankIdMessages.UserMessageCodes.RFA6_UserCancelled);
                StatusMessage = _services.Localization.NativeOrEnglish(textKey) ?? "";
                IsLoading = false;
            });
        }

        #endregion

        #region Authentication process

        /// <summary>
        /// Creates the BankID auth request. Starts as soon as created according to BankID policy. Result is polled in a separate task.
        /// </summary>
        private async Task<BankIdAuthRequest?> CreateRequest(bool useOtherDevice)
        {
            // BankID login always uses the RoW-endpoint.
            _backends.PtmApi.CurrentRegion = ApiRegion.Row; 
            
            // UI state is queued to the main thread because this method can continue on a pool
            // thread after its awaits. The message depends on the mode: RFA1_OpenApp when another
            // device is used, RFA14B otherwise.
            MainThread.BeginInvokeOnMainThread(() => { 
                IsLoading = true; 
                if (useOtherDevice)
                {
                    var textKey = BankIdMessages.GetLocalizationKey(BankIdMessages.UserMessageCodes.RFA1_OpenApp);
                    StatusMessage = _services.Localization.NativeOrEnglish(textKey) ?? "";
                }
                else
                {
                    var textKey = BankIdMessages.GetLocalizationKey(BankIdMessages.UserMessageCodes.RFA14B_SearchingApp_NoToken_PrepareAnotherDevice);
                    StatusMessage = _services.Localization.NativeOrEnglish(textKey) ?? "";
                }
            });
            // CreateAuthRequest can return null. In that case Begin is skipped and null is
            // returned, so neither caller starts a poll task.
            _request = await _backends.BankId.CreateAuthRequest(useOtherDevice);
            MainThread.BeginInvokeOnMainThread(() => CanCancel = true);

            var requestStarted = false;
            if (_request != null)
            {
                requestStarted = await _request.Begin();
                // If Begin fails, the failure message is taken from the request's state, loading
                // ends, CanCancel is cleared and _request is reset, all on the main thread.
                MainThread.BeginInvokeOnMainThread(() => {
                    if (!requestStarted)
                    {
                        OnAuthenticationFailed(_request);
                        _request = null;
                        CanCancel = false;
                    }
                });
            }

            return _request;
        }
        
        /// <summary>
        /// Polls request result every POLL_INTERVAL milliseconds until complete.
        /// </summary>
        private async Task PollResult(BankIdAuthRequest auth)
        {
            // The loop ends only when auth.Status changes, and this method never sets it, so the
            // Collect call is what moves it out of Pending.
            while (auth.Status == OrderStatus.Pending)
            {
                var (status, hint, qrCode) = await auth.Collect();

                // Could not use reactive pattern here, since we poll request ourselves.
                MainThread.BeginInvokeOnMainThread(() => {
                    // The message key comes from the request itself, while hint and qrCode from
                    // the returned tuple are used only for the QR case.
                    var textKey = BankIdMessages.GetMessageCodeKey(auth);
                    StatusMessage = _services.Localization.NativeOrEnglish(textKey) ?? "";
                    
                    // Only the OutstandingTransaction hint swaps the logo for the QR code. The
                    // code value is refreshed on every such poll and is hidden again only when
                    // IsLoading turns false.
                    if (hint == HintCode.Pending_OutstandingTransaction)
                    {
                        QrCodeValue = qrCode;
                        QrCodeVisible = true;
                        BankIdLogoVisible = false;
                    }
                });

                // The delay comes after each UI update. The first Collect therefore runs right
                // after Begin, and later ones about every 2.5 seconds.
                await Task.Delay(POLL_INTERVAL);
            }

            MainThread.BeginInvokeOnMainThread(() => CanCancel = false);

            // Complete is the only status that fetches a result; any other final status goes to
            // the failure message.
            if (auth.Status == OrderStatus.Complete)
            {
                // Only a null result counts as failure here.
                var (result, errCode) = await _backends.BankId.GetAuthResult(auth);
                // The async lambda starts OnAuthenticated on the main thread, so its database
                // writes, user-info update and navigation begin from the UI thread.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    if (result == null)
                    {
                        OnAuthenticationFailed(auth);
                        return;
                    }

                    await OnAuthenticated(result);
                });
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() => OnAuthenticationFailed(auth));
            }
        }

        private async Task OnUseOtherDevice()
        {
            if (await CreateRequest(true) is {} auth)
            {
                // Polling runs on the thread pool so the command finishes once the request has
                // begun; the task is stored for OnCancel.
                _pollTask = Task.Run(async () => await PollResult(auth));
            }
        }

        private async Task<bool> OnOpenApp()
        {
            if (await CreateRequest(false) is {} auth)
            {
                _pollTask = Task.Run(async () => await PollResult(auth));

                // The app is launched with the order's auto-start token after polling has already
                // started. If LaunchApp returns false, a not-installed popup is shown while the
                // poll loop keeps running until the order leaves Pending.
                if (!_authApp.LaunchApp(auth.AutoStartToken))
                {
                    var popupTitle = AppResources.BankIdView_Popup_NotInstalled_Title;
                    var popupMessage = AppResources.BankIdView_Popup_NotInstalled_Message;
                    var popupOk = AppResources.BankIdView_Popup_NotInstalled_Ok;
                    await UIServices.DisplayAlert(popupTitle, popupMessage, popupOk);
                }
            }

            return true;
        }

        private async Task OnAuthenticated(BankIdResult result)
        {
            // BankID accounts are stored as RoW accounts with empty email and password, replacing
            // whatever Current held.
            _accountManager.Current = new Account
            {
                AccountRegion = ApiRegion.Row, 
                Email = "", 
                Password = ""
            };
            
            // Relies on an implicit conversion from BankIdResult to TokenResponse.
            TokenResponse token = result;

            _db.SaveUserAccount(_accountManager.Current);
            // The RememberLogin choice is passed along with the session token.
            _db.SaveSessionToken(token, RememberLogin);

            // Sends the current locale and the login time, as Unix time, as the EULA acceptance
            // timestamp. The API region was already set to Row in CreateRequest.
            var userData = new UserData
            {
                Language = _services.Localization.CurrentLocale.Name,
                EulaAcceptedTimestamp = TimeUtils.UnixTimeNow()
            };

            await _backends.PtmApi.UpdateUserInfo(userData);

            _services.Navigation.ResetToLoginPage();
        }

        /// <summary>
        /// Shared by the failed-Begin, non-complete and null-result paths, whose callers all run it
        /// on the main thread. Setting IsLoading to false restores the logo and the controls.
        /// </summary>
        private void OnAuthenticationFailed(BankIdAuthRequest auth)
        {
            var textKey = BankIdMessages.GetMessageCodeKey(auth);
            StatusMessage = _services.Localization.NativeOrEnglish(textKey) ?? "";
            IsLoading = false;
        }

        #endregion

        #region Getters and setters

        public bool QrCodeVisible
        {
            get => _qrCodeVisible;
            set
            {
                _qrCodeVisible = value;
                OnPropertyChanged(nameof(QrCodeVisible));
            }
        }

        public string? QrCodeValue
        {
            get => _qrCodeValue;
            set {
                _qrCodeValue = value;
                OnPropertyChanged(nameof(QrCodeValue));
            }
        }
        
        public bool BankIdLogoVisible
        {
            get => _bankIdLogoVisible;
            set
            {
                _bankIdLogoVisible = value;
                OnPropertyChanged(nameof(BankIdLogoVisible));
            }
        }
        
        /// <summary>
        /// Acts only on a real change. Turning loading off also resets QR and logo visibility.
        /// ShowControls and ShowOpenApp are raised too because both derive from isLoading.
        /// </summary>
        public bool IsLoading
        {
            get => isLoading;
            set
            {
                if (isLoading != value)
                {
                    isLoading = value;
                    if (!isLoading)
                    {
                        QrCodeVisible = false;
                        BankIdLogoVisible = true;
                    }
                    OnPropertyChanged(nameof(IsLoading));
                    OnPropertyChanged(nameof(ShowControls));
                    OnPropertyChanged(nameof(ShowOpenApp));
                }
            }
        }

        public bool ShowControls => !isLoading;

        public string StatusMessage
        {
            get => statusMessage;
            set
            {
                // Raises a change only when the text differs, so a repeated identical poll message
                // causes no UI update.
                if (statusMessage != value)
                {
                    statusMessage = value;
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        public bool ShowOpenApp => ShowControls;

        public bool CanCancel
        {
            get => canCancel;
            private set
            {
                // Raises a change on every set, even when the value is the same.
                canCancel = value;
                OnPropertyChanged(nameof(CanCancel));  
            }
        }

        public bool RememberLogin
        {
            get => rememberLogin;
            set
            {
                this.rememberLogin = value;
                // Each change is written to settings and saved right away, including the
                // assignment in the constructor.
                _services.Settings.Current.RememberBankIdLogin = value;
                _services.Settings.Save();
            }
        }

        #endregion
    }
}
