/*
 * Builds this MAUI page from its compiled XAML, then makes the supplied view model the source for
 * its bindings.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using PTM2.ViewModels;

namespace PTM2.Views.AccountCreation
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConfirmAccountView : ContentPage
	{
		public ConfirmAccountView(ConfirmAccountViewModel viewModel)
		{
			InitializeComponent();
			BindingContext = viewModel;
		}
	}

}
