/*
 * Builds a page backed by an EulaViewModel that holds the two flags and the accept and decline
 * callbacks, and can turn the back button into a decline.
 */
using PTM2.Extensions;

namespace PTM2.Views.AccountCreation;

public partial class EulaView : ContentPage
{
    public EulaView(bool Interactive, bool LoggedIn, Action onAccept, Action onDecline)
    {
        InitializeComponent();
        BindingContext = new ViewModels.EulaViewModel(Interactive, LoggedIn, onAccept, onDecline);
    }

    protected override bool OnBackButtonPressed()
    {
        // Pressing back while logged in and not yet accepted runs decline and returns true, which
        // blocks the default back navigation.
        if (BindingContext is ViewModels.EulaViewModel vm && !vm.IsEulaAccepted && vm.LoggedIn)
        {
            vm.DeclineButtonPressed.Execute(null);
            return true;
        }
        return false;
    }
}
