/*
 * Page that loads its XAML layout, then binds it to the supplied view model.
 */
using PTM2.ViewModels;

namespace PTM2.Views.AccountCreation;

public partial class ChooseRegionView : ContentPage
{
	public ChooseRegionView( ChooseRegionViewModel viewModel )
	{
		InitializeComponent();
        BindingContext = viewModel;
    }
}
