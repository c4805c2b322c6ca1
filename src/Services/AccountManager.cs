/*
 * Keeps the signed-in user's account in memory and in the local SQLite store, and clears it when
 * the session ends. Refresh copies API user data into Current, applies the user's language if the
 * app supports it, and saves the account. Logout, cloud deletion and the API's unauthorized event
 * all lead to Reset. Reset clears the account, the stored session and offline programs, and
 * downloaded files, then broadcasts AccountResetMessage.
 */
using CommunityToolkit.Mvvm.Messaging;
using PTM2.Backends.PtmApi;
using PTM2.Backends.PtmApi.Models;
using PTM2.Localizations;
using PTM2.Messages;
using PTM2.Models;
using PTM2.Services.Collections;
using System.Globalization;
using System.Net;

namespace PTM2.Services
{
    public class AccountManager
    {
        private readonly SQLiteDB _db;
        private readonly UIServices _uiServices;
        private readonly PtmApi _api;
        
        public Account Current { get; set; } = new Account();
        
        public AccountManager(SQLiteDB db, UIServices uiServices, PtmApi api)
        {
            _db = db;
            _uiServices = uiServices;
            _api = api;
            // Subscribing here sends every unauthorized signal from the API to OnUserUnauthorized.
            _api.OnUnauthorizedAction += OnUserUnauthorized;
        }
        
        public void Reset()
        {
            Current = new Account();

            _db.RemoveSessionToken();
            _db.RemoveUserAccount();
            _db.RemoveOfflinePrograms();
            
            DownloadService.DeleteLocalContent();

            WeakReferenceMessenger.Default.Send(new AccountResetMessage());
        }
        
        public async Task<bool> Refresh()
        {
            UserData? userdata = await _api.GetUserData();

            // A null result leaves Current and the stored account unchanged.
            if (userdata == null)
                return false;

            Current.Identifier = userdata.Id ?? "";
            Current.Email = userdata.Email ?? "";
            Current.EmailVerified = userdata.EmailVerified;
            Current.HasPassword = userdata.HasPassword;                

            // Only a language the app ships is applied, and the matched culture's Name is what
            // gets stored and activated.
            if(userdata.Language != null && LanguageList.IsLanguageAvailable(userdata.Language, out CultureInfo? culture))
            {
                _uiServices.Settings.Current.Language = culture.Name;
                _uiServices.Settings.Save();
                _uiServices.Localization.ChangeLanguage(culture.Name); 
            }

            _db.SaveUserAccount(Current);

            return true;
        }

        public async Task<bool> DeleteFromCloud()
        {
            var response = await _api.DeleteAccount();

            // Unlike Logout, local data is kept unless the server confirms deletion with 204 No
            // Content.
            if (response != null && response.StatusCode == HttpStatusCode.NoContent)
            {
                Reset();
                return true;
            }

            return false;
        }
        
        public async Task<bool> Logout()
        {
            var response = await _api.Logout();

            // Local state is wiped whatever the server answers; the return value only reports
            // whether the server replied 200 OK.
            Reset();

            if (response != null && response.StatusCode == HttpStatusCode.OK)
            {
                return true;
            }

            return false;
        }

        public void OnUserUnauthorized(object? sender, EventArgs args)
        {
            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () =>
            {
                Reset();

                // Reset has already run, and navigation to the landing page waits until this
                // awaited alert completes.
                await UIServices.DisplayAlert(AppResources.Popup_SessionExpired_Title, AppResources.Popup_SessionExpired_Message, AppResources.Popup_SessionExpired_Button);

                _uiServices.Navigation.ResetToLandingPage();
            });
        }
    }
}
