/*
 * Page that passes its appearing, back-button and language-change events to the LandingViewModel
 * it receives, which also serves as its binding context.
 */
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class LandingView : ContentPage
{
	public LandingView(LandingViewModel viewModel)
	{
		BindingContext = viewModel;
		InitializeComponent();
	}


	public void LanguageChanged(object sender, EventArgs e)
	{
		((LandingViewModel)BindingContext).OnLanguageChange();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		((LandingViewModel)BindingContext).OnAppearing();
	}

	protected override bool OnBackButtonPressed()
	{
		((LandingViewModel)BindingContext).OnBackButtonPressed();
		// The view model is only notified; the base result still decides whether the back press is
		// handled.
		return base.OnBackButtonPressed();
	}
}
