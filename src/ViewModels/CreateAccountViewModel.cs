/*
 * Collects a new account's email and password directly into the shared AccountManager.Current
 * record and validates both locally. It then asks the API whether the email is free and, if so,
 * pushes ChooseRegionView. Invalid input and a taken address are reported through the two status
 * texts. The view's optional focus callbacks move the cursor to the first bad field.
 */
using System.Windows.Input;
using PTM2.Backends.PtmApi;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Utils;
using PTM2.Views.AccountCreation;

namespace PTM2.ViewModels;

public class CreateAccountViewModel : BaseViewModel
{
    private readonly UIServices _services;
    private readonly AccountManager _account;
    private readonly PtmApi _ptmApi;
    private bool isLoading;

    public ICommand NextButtonPressed { get; private set; }
    public Action FocusEmailEntry { get; set; }
    public Action FocusPasswordEntry { get; set; }

    public CreateAccountViewModel(UIServices services, AccountManager accountManager, PtmApi ptmApi)
    {
        _services = services;
        _account = accountManager;
        _ptmApi = ptmApi;
        NextButtonPressed = new Command(OnNextButtonPressed);
        // The email is left as is, so an address from a previous login pre-fills the form.
        _account.Current.Password = ""; // clear last login password
    }

    private string emailStatus = "";
    private string passwordStatus = "";

    public string Email
    {
        get => _account.Current.Email;
        set
        {
            // Editing the email clears any earlier error, so a stale invalid or taken message does
            // not linger.
            _account.Current.Email = value;
            EmailStatusText = "";
            OnPropertyChanged(nameof(Email));
        }
    }

    public string Password
    {
        get => _account.Current.Password;
        // Raises no change notification, so setting this from code would not refresh the view.
        set => _account.Current.Password = value;
    }

    public string EmailStatusText
    {
        get => emailStatus;
        set
        {
            if (emailStatus == value) return;
            emailStatus = value;
            OnPropertyChanged(nameof(EmailStatusText));
        }
    }

    public string PasswordStatusText
    {
        get => passwordStatus;
        set
        {
            if (passwordStatus == value) return;
            passwordStatus = value;
            OnPropertyChanged(nameof(PasswordStatusText));
        }
    }

    public bool IsLoading
    {
        get => isLoading;
        set
        {
            if (isLoading != value)
            {
                isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
    }

    private async void OnNextButtonPressed()
    {
        // Both messages are cleared first, so only problems found in this attempt are shown.
        EmailStatusText = "";
        PasswordStatusText = "";

        bool passwordIsValid = Validation.PasswordIsValid(_account.Current.Password);
        bool emailIsValid = Validation.EmailAddressIsValid(Email);

        if (emailIsValid && passwordIsValid)
        {
            IsLoading = true;

            // Results other than Available and Reserved show nothing and just end the loading
            // state.
            var availability = await _ptmApi.CheckEmailAvailability(_account.Current.Email);

            if (availability == EmailAvailability.Available)
            {
                await _services.Navigation.PushPage<ChooseRegionView>(true);
            }
            else if (availability == EmailAvailability.Reserved)
            {
                EmailStatusText = AppResources.CreateAccountView_Text_EmailExists;
            }
        }
        else
        {
            if (!emailIsValid)
                EmailStatusText = AppResources.CreateAccountView_Text_EmailInvalid;

            if (!passwordIsValid)
                PasswordStatusText = AppResources.CreateAccountView_Text_PasswordIsNotValid;

            // Only one entry gets focus, and the email field wins when both are invalid. Each
            // callback is skipped when the view has not set it.
            if (!emailIsValid && FocusEmailEntry != null)
                FocusEmailEntry();
            else if (!passwordIsValid && FocusPasswordEntry != null)
                FocusPasswordEntry();
        }

        // Reached on every path that does not throw, including after navigation, so the loading
        // indicator is turned off.
        IsLoading = false;
    }
}
