namespace PTM2.CustomControls
{
    /// <summary>
    /// Web view that knows whether it is the full-screen copy showing a video, so the platform's
    /// full-screen handling neither opens a second copy nor closes the normal view.
    /// </summary>
    public class CustomWebView : WebView
    {
        public static readonly BindableProperty IsFullscreenProperty =
            BindableProperty.Create(nameof(IsFullscreen), typeof(bool), typeof(CustomWebView), false);

        public bool IsFullscreen
        {
            get => (bool)GetValue(IsFullscreenProperty);
            set => SetValue(IsFullscreenProperty, value);
        }
    }
}
