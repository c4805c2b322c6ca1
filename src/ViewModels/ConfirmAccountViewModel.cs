/*
 * Drives a screen that retries login with the stored email and password, resends a verification
 * email, or signs the user out. A successful retry saves the account to SQLiteDB and resets
 * navigation to the login page. A failed retry shows an alert chosen by the result and keeps the
 * user on this screen. The shared AccountManager.Current record supplies the credentials and
 * receives any region that login returns. ControlsEnabled gates the buttons during remote calls,
 * and IsLoading is always its inverse.
 */
using System.Net;
using System.Windows.Input;
using PTM2.Backends.PtmApi;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;

namespace PTM2.ViewModels;

public class ConfirmAccountViewModel : BaseViewModel
{
    private readonly UIServices _services;
    private readonly AccountManager _account;
    private readonly PtmApi _ptmApi;
    private readonly SQLiteDB _db;

    /// <summary>
    /// Commands are created once here, so the bound ICommand properties never change after
    /// construction.
    /// </summary>
    public ConfirmAccountViewModel(UIServices services, AccountManager accountManager, PtmApi ptmApi, SQLiteDB db)
    {
        _services = services;
        _account = accountManager;
        _ptmApi = ptmApi;
        _db = db;
        CheckAccountPressed = new Command(OnCheckAccountPressed);
        ResendConfirmationPressed = new Command(OnResendConfirmation);
        LogoutPressed = new Command(OnLogoutPressed);
    }

    /// <summary>
    /// Read from the current account on each access, so it always reflects AccountManager's email;
    /// no change notification is raised for it.
    /// </summary>
    public string Email => _account.Current.Email;

    public ICommand CheckAccountPressed { get; private set; }
    public ICommand ResendConfirmationPressed { get; private set; }
    public ICommand LogoutPressed { get; private set; }


    private bool controlsEnabled = true;
    public bool ControlsEnabled
    {
        get => controlsEnabled;
        set
        {
            // Skipping equal values avoids raising redundant change events for both properties.
            if (controlsEnabled == value) return;
            controlsEnabled = value;
            OnPropertyChanged(nameof(ControlsEnabled));
            // IsLoading is computed from the same field, so it must be notified here too, or
            // bindings to it would not update.
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    public bool IsLoading { get => !controlsEnabled; }



    /// <summary>
    /// Controls stay disabled for the whole check and are re-enabled only on the failure path.
    /// Success and missing credentials both leave the page by resetting to the login page.
    /// </summary>
    private async void OnCheckAccountPressed()
    {
        ControlsEnabled = false;

        // With an empty email or password, no request is made and control falls straight through
        // to the login page reset.
        if (!string.IsNullOrEmpty(_account.Current.Email) && !string.IsNullOrEmpty(_account.Current.Password))
        {
            var (loginResult, region) = await _ptmApi.LoginWithCredentials(_account.Current.Email, _account.Current.Password);

            // Region is nullable: it is stored only when login reports one, otherwise the previous
            // AccountRegion is kept.
            if (region != null)
                _account.Current.AccountRegion = (ApiRegion)region;

            if (loginResult == LoginResult.Success)
            {
                // The saved record includes any region set just above, because the save happens
                // after that assignment.
                _db.SaveUserAccount(_account.Current);
            }
            else
            {
                // Any failure result other than the three handled below shows no alert, but still
                // re-enables the controls and stays on this page.
                if (loginResult == LoginResult.UnverifiedEmail)
                {
                    await UIServices.DisplayAlert(
                        AppResources.ConfirmAccountView_Popup_Title_Error,
                        AppResources.ConfirmAccountView_Popup_Message_EmailError,
                        AppResources.ConfirmAccountView_Popup_Button);
                }
                else if (loginResult == LoginResult.InvalidCredentials)
                {
                    await UIServices.DisplayAlert(
                        AppResources.ConfirmAccountView_Popup_Title_Error,
                        AppResources.ConfirmAccountView_Popup_Message_Unknown,
                        AppResources.ConfirmAccountView_Popup_Button);
                }
                else if (loginResult == LoginResult.ConnectionError)
                {
                    await UIServices.DisplayAlert(
                        AppResources.ConfirmAccountView_Popup_Title_Error,
                        AppResources.ConfirmAccountView_Popup_Message_ConnectionError,
                        AppResources.ConfirmAccountView_Popup_Button);
                }

                ControlsEnabled = true;
                return;
            }
        }

        // Reached on success or when credentials are missing.
        _services.Navigation.ResetToLoginPage();
    }


    private async void OnResendConfirmation()
    {
        bool confirm = await UIServices.DisplayAlert(
            AppResources.ConfirmAccountView_Popup_Title_Confirm,
            string.Format(AppResources.ConfirmAccountView_Popup_Message_EmailSendQuery, Email),
            AppResources.ConfirmAccountView_Popup_Button_Accept,
            AppResources.ConfirmAccountView_Popup_Button_Decline);

        // Only a true result from the prompt sends the email; otherwise nothing further happens.
        if (confirm)
        {
            var result = await _ptmApi.ResendVerificationEmail(Email);
            // A null response is treated like any non-OK status and reported as a send failure.
            if (result != null && result.StatusCode == HttpStatusCode.OK)
            {
                await UIServices.DisplayAlert(
                     AppResources.ConfirmAccountView_Popup_Title_MailSent,
                     string.Format(AppResources.ConfirmAccountView_Popup_Message_MailSent, Email),
                     AppResources.ConfirmAccountView_Popup_Button);
            }
            else
            {
                await UIServices.DisplayAlert(
                    AppResources.ConfirmAccountView_Popup_Title_MailSendError,
                    AppResources.ConfirmAccountView_Popup_Message_MailSendError,
                    AppResources.ConfirmAccountView_Popup_Button);
            }
        }
    }


    private async void OnLogoutPressed()
    {
        // Deleting the account is offered only when a stored session has a non-empty access token;
        // without one, deleteAccount stays false and the user is simply logged out.
        var session = _db.GetSessionToken();
        bool hasSession = session != null && !string.IsNullOrEmpty(session.AccessToken);
        bool deleteAccount = false;

        if (hasSession)
        {
            deleteAccount = await UIServices.DisplayAlert(
                AppResources.ConfirmAccountView_Popup_DeleteAccount_Header,
                AppResources.ConfirmAccountView_Popup_DeleteAccount_Message,
                AppResources.ConfirmAccountView_Popup_DeleteAccount_Accept,
                AppResources.ConfirmAccountView_Popup_DeleteAccount_Decline);
        }

        // Controls are disabled only after the prompt is answered and are never re-enabled here,
        // since both branches end by resetting to the landing page.
        ControlsEnabled = false;

        if (deleteAccount)
        {
            await _account.DeleteFromCloud();
        }
        else
        {
            await _account.Logout();
        }

        _services.Navigation.ResetToLandingPage();
    }
}
