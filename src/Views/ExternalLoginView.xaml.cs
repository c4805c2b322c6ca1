/*
 * Page whose XAML bindings resolve against the view model handed to its constructor.
 */
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class ExternalLoginView : ContentPage
{
    public ExternalLoginView(ExternalLoginViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
