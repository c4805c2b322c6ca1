using PTM2.Services;
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class LoginView : ContentPage
{
    /// <summary>
    /// The view model comes in through the constructor, so the page is resolved from the service
    /// container.
    /// </summary>
    public LoginView(LoginViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    /// <summary>
    /// Lets the view model log in with a stored session, or show the fields when there is none.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (BindingContext is LoginViewModel viewModel)
        {
            await viewModel.OnAppearing();
        }
    }

    /// <summary>
    /// Opens the page of the external sign-in services.
    /// </summary>
    private async void OnExternalLoginClicked(object? sender, EventArgs e)
    {
        await App.GetService<NavigationService>().PushPage<ExternalLoginView>();
    }
}
