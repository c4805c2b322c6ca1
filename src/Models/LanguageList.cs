using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PTM2.Models
{
    /// <summary>
    /// Fixed set of cultures the app can switch to. The order matters, because the first entry is
    /// the default.
    /// </summary>
    public static class LanguageList
    {
        /// <summary>
        /// Get collection of supported languages
        /// </summary>
        public static List<CultureInfo> AvailableCultures { get; } = new List<CultureInfo>(capacity: 7) {
            CultureInfo.GetCultureInfo("en-US"),
            CultureInfo.GetCultureInfo("en-GB"),
            CultureInfo.GetCultureInfo("fi-FI"), 
            CultureInfo.GetCultureInfo("de-DE"),
            CultureInfo.GetCultureInfo("nb-NO"), 
            CultureInfo.GetCultureInfo("sv-SE"),
            CultureInfo.GetCultureInfo("it-IT")
        };

        /// <summary>
        /// Gets all available cultures names [e.g. "en-GB, de-DE"]
        /// </summary>
        public static List<string> AvailableCultureNames
        {
            get
            {
                return AvailableCultures
                    .Select(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Gets all available cultures names [e.g. "Deutsch, English (UK)"]
        /// </summary>
        public static List<string> AvailableCultureNativeNames
        {
            get
            {
                return AvailableCultures
                    .Select(x => x.NativeName).ToList();
            }
        }

        /// <summary>
        /// Gets all available cultures names [e.g. "German (Germany), English (United Kingdom)"]
        ///  (use this one for language displaying purposes)
        /// </summary>
        public static List<string> AvailableCultureDisplayNames
        {
            get
            {
                return AvailableCultures
                    .Select(x => x.DisplayName).ToList();
            }
        }

        /// <summary>
        /// Gets all available cultures names [e.g. "German, English"]
        /// </summary>
        public static List<string> AvailableCultureEnglishNames
        {
            get
            {
                return AvailableCultures
                    .Select(x => x.EnglishName).ToList();
            }
        }

        /// <summary>
        /// The default app Culture
        /// </summary>
        public static CultureInfo DefaultCulture => AvailableCultures.First();


        /// <summary>
        /// Checks if a language is available.
        /// First the method checks the CultureInfo.Name (e.g. 'en-US',  'de-DE' ),
        /// then the CultureInfo.EnglishName (e.g. "English (United States)", "German (Germany)"),
        /// then the native name (e.g. "English (United States)", "Deutsch (Deutschland)"),
        /// then a name prefix and finally the display name
        /// </summary>
        public static bool IsLanguageAvailable(string nameOrId, out CultureInfo culture)
        {

            // Matches are tried in order: exact name, English name, native name, name prefix,
            // display name. The prefix step lets "de" match "de-DE", and "en" matches en-US first
            // because it comes first in the list. An empty string matches the first culture by
            // prefix. A null value throws at the prefix step unless an earlier step has already
            // matched.
            culture = AvailableCultures.Find(x => string.Compare(x.Name, nameOrId, false) == 0)
                    ?? AvailableCultures.Find(x => x.EnglishName == nameOrId)
                    ?? AvailableCultures.Find(x => x.NativeName == nameOrId)
                    ?? AvailableCultures.Find(x => x.Name.ToLowerInvariant().StartsWith(nameOrId.ToLowerInvariant()))
                    ?? AvailableCultures.Find(x => x.DisplayName == nameOrId);


            return culture != null;
        }

        /// <summary>
        /// Gets the culture name by native name
        /// </summary>
        public static string GetCultureName(string nativeName)
        {
            // Returns null when no supported culture has this native name.
            return AvailableCultures.Find(x => x.NativeName == nativeName)?.Name;
        }

        /// <summary>
        /// Gets the native culture name by culture name
        /// </summary>
        public static string GetNativeName(string cultureName)
        {
            return AvailableCultures.Find(x => x.Name == cultureName)?.NativeName;
        }

    }
}
