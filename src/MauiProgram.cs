using System.Reflection;
using LocalizationResourceManager.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PTM2.Backends.Bellato;
using PTM2.Backends.PtmApi;
using PTM2.Services;
using PTM2.Services.BankID;
using PTM2.Services.Collections;
using PTM2.ViewModels;
using PTM2.Views;
using PTM2.Views.AccountCreation;

namespace PTM2
{
    /// <summary>
    /// The app's composition root: a phone's head calls CreateMauiApp to create the app.
    /// </summary>
    public static class MauiProgram
    {
        /// <summary>
        /// Builds the app with its services, view models and pages, and the API settings shipped
        /// in appsettings.json.
        /// </summary>
        /// <param name="platform">Adds what the phone's head supplies (IReminderService,
        /// IAuthAppService, platform services); it runs after the app's own registrations.</param>
        public static MauiApp CreateMauiApp(Action<MauiAppBuilder>? platform = null)
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();

            using (var settings = Assembly.GetExecutingAssembly().GetManifestResourceStream("PTM2.appsettings.json")!)
            {
                builder.Configuration.AddJsonStream(settings);
            }
            builder.Services.Configure<PtmApiConfig>(builder.Configuration.GetSection("PtmApi"));
            builder.Services.Configure<BellatoApiConfig>(builder.Configuration.GetSection("Bellato"));

            // Services: one instance for the app's lifetime.
            builder.Services.AddSingleton(new HttpClient());
            builder.Services.AddSingleton<ILocalizationResourceManager, LocalizationResourceManager.Maui.LocalizationResourceManager>();
            builder.Services.AddSingleton<SQLiteDB>();
            builder.Services.AddSingleton<SettingsService>();
            builder.Services.AddSingleton<LocaleService>();
            builder.Services.AddSingleton<NavigationService>();
            builder.Services.AddSingleton<ThemeService>();
            builder.Services.AddSingleton<StatisticsService>();
            builder.Services.AddSingleton<DownloadService>();
            builder.Services.AddSingleton<PtmApi>();
            builder.Services.AddSingleton<BellatoApi>();
            builder.Services.AddSingleton<BankIdService>();
            builder.Services.AddSingleton<AccountManager>();
            builder.Services.AddSingleton<PTManager>();
            builder.Services.AddSingleton<ReminderScheduler>();
            builder.Services.AddSingleton<UIServices>();
            builder.Services.AddSingleton<BackendServices>();

            // View models and pages: a new one each time a page is opened, so the ones that read
            // the current exercise or program read the one just selected.
            builder.Services.AddTransient<LandingViewModel>();
            builder.Services.AddTransient<LoginViewModel>();
            builder.Services.AddTransient<FlyoutMenuViewModel>();
            builder.Services.AddTransient<ExerciseViewModel>();
            builder.Services.AddTransient<ExerciseDetailsViewModel>();
            builder.Services.AddTransient<ResultsViewModel>();
            builder.Services.AddTransient<ProgramViewModel>();
            builder.Services.AddTransient<ProgramDetailsViewModel>();
            builder.Services.AddTransient<AccountViewModel>();
            builder.Services.AddTransient<SettingsViewModel>();
            builder.Services.AddTransient<BankIdViewModel>();
            builder.Services.AddTransient<ExternalLoginViewModel>();
            builder.Services.AddTransient<LinkEmailViewModel>();
            builder.Services.AddTransient<CreateAccountViewModel>();
            builder.Services.AddTransient<ChooseRegionViewModel>();
            builder.Services.AddTransient<ConfirmAccountViewModel>();

            builder.Services.AddTransient<LandingView>();
            builder.Services.AddTransient<LoginView>();
            builder.Services.AddTransient<MainPage>();
            builder.Services.AddTransient<ExerciseDetailsView>();
            builder.Services.AddTransient<ResultsView>();
            builder.Services.AddTransient<ProgramView>();
            builder.Services.AddTransient<ProgramDetailsView>();
            builder.Services.AddTransient<AccountView>();
            builder.Services.AddTransient<SettingsView>();
            builder.Services.AddTransient<BankIdView>();
            builder.Services.AddTransient<ExternalLoginView>();
            builder.Services.AddTransient<LinkEmailView>();
            builder.Services.AddTransient<CreateAccountView>();
            builder.Services.AddTransient<ChooseRegionView>();
            builder.Services.AddTransient<ConfirmAccountView>();

#if ANDROID
            // An HTML5 video's full-screen request in a CustomWebView opens AndroidVideoWebView.
            Microsoft.Maui.Handlers.WebViewHandler.Mapper.ModifyMapping(nameof(Android.Webkit.WebChromeClient),
                (handler, view, _) => handler.PlatformView.SetWebChromeClient(new Platforms.Droid.CustomChromeClient(handler, view)));
#endif

            platform?.Invoke(builder);

            var app = builder.Build();

            // The scheduler listens for downloaded programs and account resets from the start, not
            // only once a page asks for it.
            app.Services.GetRequiredService<ReminderScheduler>();

            return app;
        }
    }
}
