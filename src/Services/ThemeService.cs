namespace PTM2.Services
{
    /// <summary>
    /// The app's colour theme. Only Themes/LightTheme is merged into the app's resources, so the
    /// style is Light.
    /// </summary>
    public class ThemeService
    {
        public ThemeStyle Style { get; } = ThemeStyle.Light;
    }
}
