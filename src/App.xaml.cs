/*
 * Boots the app: when the window is created it picks the first page from what the local SQLite
 * store holds, and on start it restores the stored account, loads the offline programs, applies
 * the saved language and checks reminder permissions. Pages come from the constructor's provider,
 * while all other services are resolved through GetService.
 */
using System;
using Microsoft.Maui.Storage;
using PTM2.Services;
using PTM2.Views;
using PTM2.Models;

namespace PTM2;

public partial class App : Application
{
    private readonly IServiceProvider _serviceProvider;

    public App(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;

        InitializeComponent();
    }

    /// <summary>
    /// Resolves from the running app's handler services, so it only works once the handler is
    /// attached.
    /// </summary>
    public static TService GetService<TService>()
        => Current.Handler.MauiContext.Services.GetService<TService>();

    protected override async void OnStart()
    {
        base.OnStart();

        // The offline programs are decrypted with the stored account's key, also when this start
        // opens LandingView.
        var account = GetService<SQLiteDB>().GetUserAccount();
        // With no stored account, Current is left untouched.
        if (account != null)
            GetService<AccountManager>().Current = account;

        await GetService<PTManager>().LoadOfflinePrograms();

        var localeService = GetService<LocaleService>();
        var settingsService = GetService<SettingsService>();

        // A null language means no saved choice, so the current locale stays.
        if (settingsService.Current.Language != null)
        {
            localeService.ChangeLanguage(settingsService.Current.Language);
        }

        // If no reminder service is registered, GetService returns null and the check is skipped.
        GetService<IReminderService>()?.CheckPermissions();
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        var db = GetService<SQLiteDB>();
        var account = db.GetUserAccount();
        var token = db.GetSessionToken();
        Page startPage;

        // LoginView needs both a stored account and a session token; if either is missing,
        // LandingView opens.
        if (account != null && token != null)
        {
            startPage = _serviceProvider.GetRequiredService<LoginView>();
        }
        else
        {
            startPage = _serviceProvider.GetRequiredService<LandingView>();
        }

        return new Window(new NavigationPage(startPage));
    }
}
