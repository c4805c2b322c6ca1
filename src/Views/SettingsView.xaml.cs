/*
 * Binds the page to its injected view model, gives it the OngoingReminders layout and forwards
 * language changes to it.
 */
using PTM2.ViewModels;

namespace PTM2.Views;

public partial class SettingsView : ContentPage
{
	public SettingsView(SettingsViewModel viewModel)
	{
		InitializeComponent();
		BindingContext = viewModel;
        // Runs after InitializeComponent, which sets OngoingReminders.
        viewModel.RemindersLayout = OngoingReminders;
    }

	public void LanguageChanged(object sender, EventArgs e)
	{
		if (BindingContext is SettingsViewModel vm)
		{
			vm.OnLanguageChange();
        }
	}
}
