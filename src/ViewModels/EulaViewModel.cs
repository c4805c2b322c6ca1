/*
 * Holds the state of an agreement screen. Its accept and decline commands wrap the caller's
 * callbacks, and button visibility is derived from three values: whether the screen is
 * interactive, whether the user is logged in, and whether the terms are accepted.
 */
using System.Windows.Input;

namespace PTM2.ViewModels;

class EulaViewModel : BaseViewModel
{
    public EulaViewModel(bool Interactive, bool LoggedIn, Action onAccept, Action onDecline)
    {
        AcceptButtonPressed = new Command(onAccept);
        DeclineButtonPressed = new Command(onDecline);
        this.Interactive = Interactive;
        this.LoggedIn = LoggedIn;
        // Logged-in users start as accepted, so Back is visible, Decline is disabled and Accept is
        // hidden. When not logged in, Back shows, Decline is enabled, and Accept follows
        // Interactive.
        this.IsEulaAccepted = LoggedIn;
    }

    public bool Interactive { get; private set; }
    public bool LoggedIn { get; private set; }
    public bool BackButtonVisible => !LoggedIn || isEulaAccepted;
    public bool AcceptButtonVisible => Interactive && !LoggedIn;
    public bool DeclineButtonEnabled => !LoggedIn || !IsEulaAccepted;
    public ICommand AcceptButtonPressed { get; private set; }
    public ICommand DeclineButtonPressed { get; private set; }


    private bool isEulaAccepted;
    public bool IsEulaAccepted 
    { 
        get => isEulaAccepted; 
        set
        {
            // There is no equality check, so every set re-raises all three notifications and keeps
            // the derived buttons in step.
            isEulaAccepted = value;
            OnPropertyChanged(nameof(IsEulaAccepted));
            OnPropertyChanged(nameof(DeclineButtonEnabled));
            OnPropertyChanged(nameof(BackButtonVisible));
        }
    }

}
