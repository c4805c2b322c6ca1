using Microsoft.Extensions.DependencyInjection;
using PTM2.Views;

namespace PTM2.Services
{
    /// <summary>
    /// Swaps the window's root page and pushes or pops pages on the root navigation stack, with
    /// pages resolved from the service provider.
    /// </summary>
    public class NavigationService
    {
        private readonly IServiceProvider _provider;

        public NavigationService(IServiceProvider provider)
        {
            _provider = provider;
        }

        // use to get access to the root navigation controller
        public static INavigation? Navigation
        {
            get
            {
                // A flyout root navigates through its detail page; any other root gives null, and
                // the calls below then throw.
                if (CurrentPage is NavigationPage navigationPage)
                    return navigationPage.Navigation;
                if (CurrentPage is FlyoutPage flyoutPage)
                    return flyoutPage.Detail.Navigation;

                return null;
            }
        }

        /// <summary>
        /// Only the app's first window is used.
        /// </summary>
        public static Page? CurrentPage => Application.Current?.Windows[0].Page;

        /// <summary>
        /// New Page will be pushed to back of navigation stack
        /// </summary>
        /// <typeparam name="T">Page Type</typeparam>
        /// <param name="wrapInNavigationPage">Null wraps every page but a FlyoutPage, which must be the root.</param>
        public void SetPage<T>(bool? wrapInNavigationPage = null, Action<T>? onPageSet = null) where T : Page
        {
            var window = Application.Current?.Windows[0];

            if (window != null)
            {
                // The callback runs before the page is shown, so it can set up the page first.
                var page = _provider.GetRequiredService<T>();

                onPageSet?.Invoke(page);

                // True wraps the page in a NavigationPage so pushes work from it; false sets it
                // alone as the root.
                if (wrapInNavigationPage ?? page is not FlyoutPage)
                    window.Page = new NavigationPage(page);
                else
                    window.Page = page;
            }
        }

        /// <summary>
        /// New Page will be pushed on top of navigation stack
        /// </summary>
        /// <typeparam name="T">Page Type</typeparam>
        public async Task PushPage<T>(bool animated = true, Action<T>? onPushPage = null) where T : Page
        {
            var page = _provider.GetRequiredService<T>();

            onPushPage?.Invoke(page);

            await Navigation!.PushAsync(page, animated);
        }

        public async Task PushPage(Page page, bool animated = true)
        {
            await Navigation!.PushAsync(page, animated);
        }

        /// <summary>
        /// Remove page in front of current from navigation stack
        /// </summary>
        public async Task PopPage(bool animated = true)
        {
            await Navigation!.PopAsync(animated);
        }

        /// <summary>
        /// New Page will be pushed on top of modal stack
        /// </summary>
        public async void PushModal(Page page, bool animated = true)
        {
            // Async void, so exceptions here cannot be awaited or caught by the caller.
            await Navigation!.PushModalAsync(page, animated);
        }

        /// <summary>
        /// Remove page in front of current from navigation modal stack (if applicable)
        /// </summary>
        public async void PopModal(bool animated = true)
        {
            await Navigation!.PopModalAsync(animated);
        }

        /// <summary>
        /// Revert history back to the start of all pages
        /// </summary>
        public async Task PopToRoot(bool animated = true)
        {
            await Navigation!.PopToRootAsync(animated);
        }       

        /// <summary>
        /// Revert modal (non-root) history back to the start of all pages
        /// </summary>
        public async Task PopModalToRoot(bool animated = true)
        {
            // Pops one modal at a time until the modal stack is empty.
            while (Navigation!.ModalStack.Count > 0)
            {
                await Navigation!.PopModalAsync(animated);
            }
        }

        public void RemovePage(Page page)
        {
            Navigation!.RemovePage(page);
        }

        public void ResetToLandingPage()
        {
            SetPage<LandingView>(true);
        }

        public void ResetToLoginPage()
        {
            SetPage<LoginView>(false);
        }
    }
}
