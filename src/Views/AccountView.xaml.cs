/*
 * Page whose constructor receives an AccountViewModel and sets it as the binding context for its
 * bindings.
 */
using PTM2.ViewModels;
using Microsoft.Maui.Controls;

namespace PTM2.Views;

public partial class AccountView : ContentPage
{
    public AccountView(AccountViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
