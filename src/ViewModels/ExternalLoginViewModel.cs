/*
 * Exposes one command that pushes the BankID login page, with animation, through the injected
 * navigation service.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using PTM2.Services;
using PTM2.Views;

namespace PTM2.ViewModels
{
    public class ExternalLoginViewModel : BaseViewModel
    {
        public ExternalLoginViewModel(NavigationService navigation)
        {
            _navigation = navigation;

            // The async lambda lets the Command await the page push without blocking the caller.
            LoginWithBankId = new Command(async () => await OnLoginWithBankId());
        }

        private async Task OnLoginWithBankId()
        {
            await _navigation.PushPage<BankIdView>(true);
        }

        public ICommand LoginWithBankId { get; private set; }

        private readonly NavigationService _navigation;
    }
}
