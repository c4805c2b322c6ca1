/*
 * Moves Android web video into a separate full-screen modal page. When web content asks for a
 * custom full-screen view, CustomChromeClient pushes an AndroidVideoWebView showing the
 * originating CustomWebView's source and tells the platform the custom view is already hidden. The
 * page's view model adds the activity's full-screen window flag when the page appears and clears
 * it when the page disappears. Closing the full-screen view pops the modal again, but only when
 * the web view reports IsFullscreen.
 */
using Android.Runtime;
using Android.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using PTM2.CustomControls;
using PTM2.Services;
using PTM2.ViewModels;

namespace PTM2.Platforms.Droid
{
    public partial class AndroidVideoWebView : ContentPage
    {
        public AndroidVideoWebView(WebViewSource source, Android.App.Activity activity)
        {
            InitializeComponent();
            // OnAppearing and OnDisappearing cast BindingContext back to this view model type, so
            // replacing it with another type makes those casts throw.
            BindingContext = new AndroidVideoWebViewModel(source, activity);
        }

        protected override void OnAppearing()
        {
            ((AndroidVideoWebViewModel)BindingContext).OnAppearing();
        }

        protected override void OnDisappearing()
        {
            ((AndroidVideoWebViewModel)BindingContext).OnDisappearing();
        }
    }

    public class AndroidVideoWebViewModel : BaseViewModel
    {
        private readonly WebViewSource source;
        private readonly Android.App.Activity activity;

        public AndroidVideoWebViewModel(WebViewSource source, Android.App.Activity activity)
        {
            this.source = source;
            this.activity = activity;
        }

        public WebViewSource PageSource { get; private set; }

        public void OnAppearing()
        {
            activity.Window?.AddFlags(WindowManagerFlags.Fullscreen);
            // The source is assigned only after the full-screen flag is added. The change
            // notification lets the bound view pick it up at that moment, not at construction.
            PageSource = source;
            OnPropertyChanged(nameof(PageSource));
        }

        public void OnDisappearing()
        {
            activity.Window?.ClearFlags(WindowManagerFlags.Fullscreen);
        }
    }

    public class CustomChromeClient : MauiWebChromeClient
    {
        private readonly Android.Content.Context? context;
        private readonly CustomWebView? customWebView;
        private readonly Android.Graphics.Bitmap loadingBitmap;

        /// <summary>
        /// The web view is kept only when it is a CustomWebView. With any other view, both
        /// custom-view overrides below return without acting.
        /// </summary>
        public CustomChromeClient(IWebViewHandler handler, IWebView webView) : base(handler)
        {
            if (webView is CustomWebView cwv)
            {
                customWebView = cwv;
            }
            context = handler.MauiContext?.Context;
            // A 16 by 16 bitmap filled with opaque white. It is drawn once here and returned from
            // DefaultVideoPoster on every call.
            loadingBitmap = Android.Graphics.Bitmap.CreateBitmap(16, 16, Android.Graphics.Bitmap.Config.Argb8888);
            Android.Graphics.Canvas canvas = new Android.Graphics.Canvas(loadingBitmap);
            Android.Graphics.Paint paint = new Android.Graphics.Paint();
            paint.SetARGB(255, 255, 255, 255);
            canvas.DrawRect(0, 0, 16, 16, paint);
        }

        /// <summary>
        /// Called when the fullscreen view is clicked to close.
        /// When in fullscreen, Escape press also calls this.
        /// </summary>
        public override void OnHideCustomView()
        {
            if (customWebView == null)
            {
                return;
            }

            if (customWebView.IsFullscreen)
            {
                // Quit fullscreen
                NavigationService.Navigation?.PopModalAsync(false);
            }
        }

        /// <summary>
        /// Used to avoid being unable to open fullscreen video, as it relies on the
        /// video poster to be non-null.
        /// </summary>
        public override Android.Graphics.Bitmap DefaultVideoPoster
        {
            get
            {
                return loadingBitmap;
            }
        }

        /// <summary>
        /// Called when the fullscreen mode is first initiated.
        /// Also called to initiate full screen video.
        /// </summary>
        /// <param name="view">The content view.</param>
        /// <param name="callback">The callback.</param>
        public override void OnShowCustomView(Android.Views.View view, ICustomViewCallback callback)
        {
            if (customWebView == null || context == null || callback == null)
            {
                return;
            }

            // When the web view already reports IsFullscreen, no page is pushed, but the platform
            // is still told the view is hidden.
            if (!customWebView.IsFullscreen)
            {
                var activity = context.GetActivity();
                if (activity == null)
                {
                    return;
                }

                var fullscreenPage = new AndroidVideoWebView(customWebView.Source, activity);
                // The push is not awaited, so this method returns before the page appears. Nothing
                // is pushed when no navigation is available.
                _ = NavigationService.Navigation?.PushModalAsync(fullscreenPage, false);
            }

            // Runs on both branches, including after a push, so the platform's own custom view is
            // released at once and full-screen display is left to the pushed page.
            callback.OnCustomViewHidden();
        }
    }
}
