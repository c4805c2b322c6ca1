using System.Globalization;

namespace PTM2.Extensions
{
    /// <summary>
    /// Markup extension formatting a bound value with a localized format string; the text follows
    /// both the value and language changes. Usage:
    /// <c>{ext:LocalizeBinding Path=Name, TranslateFormat=Key}</c>, the format's {0} being the value.
    /// </summary>
    [AcceptEmptyServiceProvider]
    public class LocalizeBindingExtension : IMarkupExtension<BindingBase>
    {
        /// <summary>
        /// Path of the bound value in the binding context
        /// </summary>
        public string Path { get; set; } = ".";

        /// <summary>
        /// Resource key of the format string
        /// </summary>
        public string TranslateFormat { get; set; } = "";

        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            return new MultiBinding
            {
                Bindings =
                {
                    new Binding(nameof(LocalizedText.Value), BindingMode.OneWay, source: new LocalizedText(TranslateFormat)),
                    new Binding(Path, BindingMode.OneWay)
                },
                Converter = new FormatConverter(),
                Mode = BindingMode.OneWay
            };
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);

        /// <summary>
        /// Formats the second value with the first one as format.
        /// </summary>
        private class FormatConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                return string.Format((string)values[0], values[1]);
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
