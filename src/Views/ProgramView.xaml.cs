/*
 * Page that binds the view model it is given and notifies that view model whenever the page
 * appears.
 */
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class ProgramView : ContentPage
{
    public ProgramView(ProgramViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    /// <summary>
    /// The notification is skipped when BindingContext is null or another type.
    /// </summary>
    protected override void OnAppearing()
    {
        (BindingContext as ProgramViewModel)?.OnAppearing();
        base.OnAppearing();
    }
}
