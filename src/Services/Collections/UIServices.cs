namespace PTM2.Services.Collections
{
    /// <summary>
    /// The services the view models share for settings, language, navigation and theme, and alerts
    /// shown on the window's current page.
    /// </summary>
    public class UIServices(SettingsService settings, LocaleService localization, NavigationService navigation, ThemeService theme)
    {
        public SettingsService Settings { get; } = settings;
        public LocaleService Localization { get; } = localization;
        public NavigationService Navigation { get; } = navigation;
        public ThemeService Theme { get; } = theme;

        public static Task DisplayAlert(string title, string message, string cancel)
        {
            return MainThread.InvokeOnMainThreadAsync(() =>
                NavigationService.CurrentPage!.DisplayAlertAsync(title, message, cancel));
        }

        /// <returns>true when accept was chosen</returns>
        public static Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return MainThread.InvokeOnMainThreadAsync(() =>
                NavigationService.CurrentPage!.DisplayAlertAsync(title, message, accept, cancel));
        }
    }
}
