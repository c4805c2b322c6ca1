/*
 * Backs the flyout menu. It shows the app version string, opens pages chosen by type, and starts a
 * support email request.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using PTM2.Services.Collections;
using PTM2.Utils;
using PTM2.Views;

namespace PTM2.ViewModels
{
    public class FlyoutMenuViewModel : BaseViewModel
    {
        public FlyoutMenuViewModel(UIServices services, IServiceProvider provider)
        {
            _services = services;
            _provider = provider;

            NavigateToPageCommand = new Command<Type>(async (page) => await NavigateToPage(page));
            ContactSupportCommand = new Command(async () => await ContactSupport());
        }

        public string VersionNumber => AppInfo.Current.VersionString;

        /// <summary>
        /// The flyout is closed first when the first window's page is MainPage. ExerciseView counts
        /// as the root page, so choosing it pops to the root instead of pushing a new copy. Any
        /// other type is resolved from the service provider and pushed inside its own
        /// NavigationPage.
        /// </summary>
        private async Task NavigateToPage(Type page)
        {
            if (Application.Current == null || page == null)
            {
                return;
            }
            
            // Close the flyout menu as well
            if (Application.Current.Windows[0].Page is MainPage mainPage)
                mainPage.IsPresented = false;


            if (page == typeof(ExerciseView))
            {
                await _services.Navigation.PopToRoot(true);
            }
            else
            {
                var newPage = new NavigationPage((Page)_provider.GetService(page));
                await _services.Navigation.PushPage(newPage, true);
            }
        }

        private static async Task ContactSupport()
        {
            await SupportRequest.SendEmailToSupport();
        }

        public ICommand NavigateToPageCommand { get; }
        public ICommand ContactSupportCommand { get; }

        private readonly UIServices _services;
        private readonly IServiceProvider _provider;
    }
}
