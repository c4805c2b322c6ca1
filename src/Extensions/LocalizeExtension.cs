namespace PTM2.Extensions
{
    /// <summary>
    /// Markup extension giving the localized text of a resource key; the text follows language
    /// changes. Usage: <c>{ext:Localize Key}</c> or <c>{ext:Localize Text=Key}</c>.
    /// </summary>
    [ContentProperty(nameof(Text))]
    [AcceptEmptyServiceProvider]
    public class LocalizeExtension : IMarkupExtension<BindingBase>
    {
        /// <summary>
        /// Resource key
        /// </summary>
        public string Text { get; set; } = "";

        /// <summary>
        /// Optional format: {0} is the key, {1} the localized text
        /// </summary>
        public string? StringFormat { get; set; }

        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            return new Binding(nameof(LocalizedText.Value), BindingMode.OneWay, source: new LocalizedText(Text, StringFormat));
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
