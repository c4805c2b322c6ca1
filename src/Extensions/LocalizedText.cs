using CommunityToolkit.Mvvm.Messaging;
using PTM2.Localizations;
using PTM2.Messages;
using System.ComponentModel;

namespace PTM2.Extensions
{
    /// <summary>
    /// The text of one resource key in the current language, as a binding source that raises
    /// PropertyChanged for <see cref="Value"/> whenever the language changes.
    /// </summary>
    public class LocalizedText : INotifyPropertyChanged
    {
        private readonly string _key;
        private readonly string? _format;

        /// <param name="key">Resource key</param>
        /// <param name="format">Optional format: {0} is the key, {1} the localized text</param>
        public LocalizedText(string key, string? format = null)
        {
            _key = key;
            _format = format;
            WeakReferenceMessenger.Default.Register<LocalizedText, LanguageChangedMessage>(this,
                (recipient, _) => recipient.PropertyChanged?.Invoke(recipient, new PropertyChangedEventArgs(nameof(Value))));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The localized text (the key itself when the resources lack it), formatted when a format
        /// was given.
        /// </summary>
        public string Value
        {
            get
            {
                string text = AppResources.ResourceManager.GetString(_key, AppResources.Culture) ?? _key;
                return _format == null ? text : string.Format(_format, _key, text);
            }
        }
    }
}
