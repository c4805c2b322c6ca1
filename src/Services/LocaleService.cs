using CommunityToolkit.Mvvm.Messaging;
using LocalizationResourceManager.Maui;
using PTM2.Localizations;
using PTM2.Messages;
using PTM2.Models;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace PTM2.Services
{
    /// <summary>
    /// Chooses the display culture from settings and looks up localized strings, with English as a
    /// fallback.
    /// </summary>
    public class LocaleService
    {
        private ILocalizationResourceManager _localizationResourceManager;
        private SettingsService _settings;

        public LocaleService(ILocalizationResourceManager localizationResourceManager, SettingsService settings)
        {
            _localizationResourceManager = localizationResourceManager;
            _settings = settings;
            
            // Falls back to the default culture when no language was saved.
            string lang = _settings.Current.Language ?? DefaultLocale.Name;
            ChangeLanguage(lang);
        }

        /// <summary>
        /// The culture currently in use
        /// </summary>
        public CultureInfo CurrentLocale => _localizationResourceManager.CurrentCulture;
        
        /// <summary>
        /// The culture marked as default
        /// </summary>
        public CultureInfo DefaultLocale => _localizationResourceManager.DefaultCulture;

        public void ChangeLanguage(string lang)
        {
            // Unknown or empty languages are ignored silently, leaving the current culture
            // unchanged.
            if (!string.IsNullOrEmpty(lang) &&
                LanguageList.IsLanguageAvailable(lang, out var culture) &&
                culture != null)
            {
                ApplyLocale(culture);
                WeakReferenceMessenger.Default.Send(new LanguageChangedMessage());
            }            
        }

        /// <summary>
        /// Get the value of a key defined in the resource file
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string Get(string key)
        {
            // A missing key returns the key itself, so the UI shows the key instead of failing.
            return Fetch(key) ?? key;
        }

        /// <summary>
        /// Get the value of a key defined in the resource file, and fallback to the 
        /// english one if it's missing.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string? NativeOrEnglish(string? key)
        {
            // Blank keys give null, but a key missing from both the current locale and English
            // throws.
            if (string.IsNullOrWhiteSpace(key))
                return null;
            
            string? s = Fetch(key);
            s ??= FetchFromLocale(key, "en");

            if (s == null)
                throw new ArgumentException("Key " + key + " was not found in resources");

            return s;
        }

        /// <summary>
        /// Get the value of a key from the currently used locale.
        /// </summary>
        /// <param name="key"></param>
        /// <returns>value if the key exists, null if not</returns>
        private string? Fetch(string key)
        {            
            // Each lookup builds a new ResourceManager for the current culture.
            return new ResourceManager("PTM2.Localizations.AppResources", typeof(AppResources).Assembly).GetString(key, CurrentLocale);
        }

        /// <summary>
        /// Get the value of a key from a given locale.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="LangID">"en", "de", etc</param>
        /// <returns>value if the key exists, null if not</returns>
        static private string? FetchFromLocale(string key, string LangID)
        {
            CultureInfo? ci = GetCultureWithLangID(LangID);
            if (ci == null) return null;

            ResourceManager? LocRM = null;
            // Only Android and iOS get a resource manager; on any other platform the English
            // fallback returns null.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                LocRM = new("PTM2.Localizations.AppResources",
                            typeof(AppResources).GetTypeInfo().Assembly);
            }
            else if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                LocRM = new("PTM2.Localizations.AppResources",
                            typeof(AppResources).GetTypeInfo().Assembly);
            }

            return LocRM?.GetString(key, ci);
        }

        /// <summary>
        /// A variant of CultureInfo c'tor with no exception to simplify dummy detection
        /// </summary>
        /// <param name="LangID"></param>
        /// <returns></returns>
        private static CultureInfo? GetCultureWithLangID(string LangID)
        {
            try 
            { 
                return new(LangID); 
            }
            catch(CultureNotFoundException) 
            { 
                return null; 
            }
        }

        // Apply language in main thread
        void ApplyLocale(CultureInfo ci)
        {
            // The culture is set later on the main thread, so CurrentLocale may still show the old
            // culture right after ChangeLanguage returns.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                AppResources.Culture = ci;
                _localizationResourceManager.CurrentCulture = ci;
            });
        }
    }
}
