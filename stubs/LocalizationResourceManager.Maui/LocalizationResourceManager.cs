// Stand-in for the LocalizationResourceManager.Maui package (not served by the package feed here):
// only the culture switching that PTM2's LocaleService uses.
using System.Globalization;

namespace LocalizationResourceManager.Maui
{
    /// <summary>
    /// Holds the app's display culture.
    /// </summary>
    public interface ILocalizationResourceManager
    {
        /// <summary>
        /// The culture in use; setting it makes it the culture of the process and its threads.
        /// </summary>
        CultureInfo CurrentCulture { get; set; }

        /// <summary>
        /// The culture the process had when the manager was created.
        /// </summary>
        CultureInfo DefaultCulture { get; }
    }

    /// <summary>
    /// Default implementation, registered in the app's services.
    /// </summary>
    public class LocalizationResourceManager : ILocalizationResourceManager
    {
        private CultureInfo _currentCulture;

        public LocalizationResourceManager()
        {
            DefaultCulture = CultureInfo.CurrentUICulture;
            _currentCulture = DefaultCulture;
        }

        public CultureInfo DefaultCulture { get; }

        public CultureInfo CurrentCulture
        {
            get => _currentCulture;
            set
            {
                _currentCulture = value;
                CultureInfo.CurrentCulture = value;
                CultureInfo.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentCulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
            }
        }
    }
}
