/*
 * Page that takes its view model by constructor and forwards appearance and back-button events to
 * it.
 */
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class BankIdView : ContentPage
{
    public BankIdView(BankIdViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        (BindingContext as BankIdViewModel)?.OnAppearing();
    }

    protected override bool OnBackButtonPressed()
    {
        (BindingContext as BankIdViewModel)?.OnBackPressed();
        // Returning true stops the default back navigation, so the view model alone decides what
        // back does.
        return true;
    }
}
