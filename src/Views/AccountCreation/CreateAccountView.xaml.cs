using PTM2.Extensions;
using PTM2.Services;
using PTM2.ViewModels;

namespace PTM2.Views.AccountCreation;

public partial class CreateAccountView : ContentPage
{
    /// <summary>
    /// Shared account holder; its Current email and password are cleared when the user backs out of
    /// this page.
    /// </summary>
    private readonly AccountManager _account;

    public CreateAccountView(CreateAccountViewModel viewModel, AccountManager account)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _account = account;
    }

    /// <summary>
    /// Focus requests from the view model reach the entries only while the page is showing.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        if (BindingContext is CreateAccountViewModel viewModel)
        {
            viewModel.FocusEmailEntry += FocusEmail;
            viewModel.FocusPasswordEntry += FocusPassword;
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Removing the handlers here matters because each appearance adds them again; without
        // this, a second appearance would focus an entry twice per request.
        if (BindingContext is CreateAccountViewModel viewModel)
        {
            viewModel.FocusEmailEntry -= FocusEmail;
            viewModel.FocusPasswordEntry -= FocusPassword;
        }
    }

    private void FocusEmail()
    {
        EmailEntry.Focus();
    }

    private void FocusPassword()
    {
        PasswordEntry.Focus();
    }

    /// <summary>
    /// Blanks the typed credentials on the shared account before the default back navigation runs,
    /// so they do not stay on Current after leaving.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _account.Current.Email = "";
        _account.Current.Password = "";

        return base.OnBackButtonPressed();
    }

    /// <summary>
    /// Pressing return in the email entry moves focus on to the password entry.
    /// </summary>
    private void EmailEntry_Completed(object sender, EventArgs e)
    {
        PasswordEntry.Focus();
    }

    private void EmailEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (BindingContext is CreateAccountViewModel viewModel)
        {
            // Entry.Text may be null here, which counts as empty. The Email binding is TwoWay, so
            // assigning the lower-cased value pushes it back into the entry and raises TextChanged
            // once more.
            viewModel.Email = EmailEntry.Text?.ToLower() ?? "";
        }
    }
}
