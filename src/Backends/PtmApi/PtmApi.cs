/*
 * Client for the account and program API; every URL comes from ServerUrl, which is chosen by the
 * configured environment and CurrentRegion. Authenticated calls pass through GetApiResponse, which
 * adds the stored bearer token, refreshes once on a 401 and resends, and drops the token if still
 * refused; callers then raise OnUnauthorizedAction. Email checks and logins walk the configured
 * servers in order and move CurrentRegion as they go, so later calls use whichever region the loop
 * stopped on. Signup, verification, reset and external-auth calls send only the client id header.
 * Failures are logged and turned into null, false or an error value.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.Maui.ApplicationModel;
using Newtonsoft.Json;
using PTM2.Backends.PtmApi.Models;
using PTM2.Localizations;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.Collections;
using PTM2.Utils;

namespace PTM2.Backends.PtmApi
{
    /// <summary>
    /// One CurrentRegion is shared by all calls on an instance, so a method that loops over servers
    /// changes the region that any other call reads through ServerUrl.
    /// </summary>
    public class PtmApi(SQLiteDB db, HttpClient httpClient, IOptions<PtmApiConfig> options)
    {
        private readonly SQLiteDB _db = db;
        private readonly HttpClient _httpClient = httpClient;
        private readonly PtmApiConfig _config = options.Value;
        /// <summary>
        /// Set by callers and overwritten by CheckEmailAvailability, LinkAccount,
        /// RequestPasswordReset and both login methods. Each URL is built from the value it holds
        /// at the moment ServerUrl is read.
        /// </summary>
        public ApiRegion CurrentRegion { get; set; }
        /// <summary>
        /// Raised when an authenticated call still gets 401 after GetApiResponse has tried a
        /// refresh. At that point no usable stored token remains.
        /// </summary>
        public event EventHandler OnUnauthorizedAction;

        /// <summary>
        /// Production takes the first configured server whose region equals CurrentRegion and
        /// yields null when none matches. Development uses one fixed host for every region, and any
        /// other environment yields null. A null result leaves URLs as bare paths such as
        /// "/api/v2/user".
        /// </summary>
        private string ServerUrl
        {
            get
            {
                if (_config.Env == PtmApiEnv.Production)
                {
                    return _config.Servers.Where(x => x.Region == CurrentRegion).FirstOrDefault()?.Url;
                }
                else if (_config.Env == PtmApiEnv.Development)
                {
                    return "https://api-dev.example";
                }

                return null;
            }
        }

        /// <summary>
        /// Logs the status code and body. Being async void, it is not awaited, so callers carry on
        /// before the body has been read.
        /// </summary>
        private static async void HandleHttpError(HttpResponseMessage response)
        {
            string content = await response.Content.ReadAsStringAsync();
            int statusCode = (int)response.StatusCode;
            DebugUtilities.DebugLog($"HttpError occured: {statusCode} {content}");
        }

        private static void HandleInternetError(Exception e)
        {
            DebugUtilities.DebugLog("InternetError occured: " + e.Message);
        }

        /// <summary>
        /// Sends a request with the stored bearer token and retries once after a refresh. No stored
        /// token gives a synthetic 401 without any network call, and a transport exception gives
        /// null. With deleteTokenOnFail set, a 401 that survives the refresh removes the stored
        /// token, and so does a failed refresh.
        /// </summary>
        internal async Task<HttpResponseMessage?> GetApiResponse(HttpRequestMessage request, bool deleteTokenOnFail = true)
        {
            TokenResponse token = _db.GetSessionToken();
            if (token == null)
            {
                return new HttpResponseMessage(HttpStatusCode.Unauthorized);
            }
            request.Headers.Add("Authorization", "Bearer " + token.AccessToken);
            HttpResponseMessage response;
            try
            {
                response = await _httpClient.SendAsync(request);
            }
            catch (Exception e)
            {
                HandleInternetError(e);
                return null;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The refresh goes to the server of the current region.
                token = await GetTokenWithRefreshToken(token.RefreshToken);
                if (token != null && token.AccessToken != null)
                {
                    // Saves the new token with the same remembered flag the old one had.
                    _db.SaveSessionToken(token, _db.SessionTokenRemembered);

                    // An HttpRequestMessage can be sent only once, so a copy is built with the
                    // same method, body, URI, version and headers.
                    var newRequest = new HttpRequestMessage
                    {
                        Method = request.Method,
                        Content = request.Content,
                        RequestUri = request.RequestUri,
                        Version = request.Version,
                    };
                    foreach (var header in request.Headers)
                    {
                        // The old bearer header is skipped so that the copy carries only the new
                        // token.
                        if (header.Key != "Authorization")
                        {
                            newRequest.Headers.Add(header.Key, header.Value);
                        }
                    }
                    newRequest.Headers.Add("Authorization", "Bearer " + token.AccessToken);

                    response =
                        await _httpClient.SendAsync(newRequest);
                }
                
                // Also reached when the refresh failed and the first 401 response is still held;
                // both cases clear the token unless the caller opted out.
                if (deleteTokenOnFail && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _db.RemoveSessionToken();   
                }
            }              
            return response;
        }

        /// <summary>
        /// Password grant against the token endpoint using a form-style body. Returns the parsed
        /// token tagged OK on success, and a token holding only the status code for any other
        /// status. An exception, or an OK reply that parses to null, gives null, and callers tell
        /// the cases apart by StatusCode.
        /// </summary>
        private async Task<TokenResponse> GetToken(string email, string password)
        {
            // Escaping stops characters such as & or = in the address or password from splitting
            // the form fields; for example "a&b" becomes "a%26b".
            email = Uri.EscapeDataString(email);
            password = Uri.EscapeDataString(password);
            var url = ServerUrl + "/api/v2/token";
            var data =
                "grant_type=password" +
                "&username=" + email +
                "&password=" + password +
                "&client_id=" + _config.ClientId;
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(data)
            };

            try
            {
                var response = await _httpClient.SendAsync(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var res = JsonConvert.DeserializeObject<TokenResponse>(await response.Content.ReadAsStringAsync());
                    if (res != null)
                    {
                        res.StatusCode = response.StatusCode;
                        return res;
                    }
                }
                else
                {
                    return new TokenResponse
                    {
                        StatusCode = response.StatusCode
                    };
                }
            }
            catch (Exception e) {
                HandleInternetError(e);
            }
            return null;
        }

        /// <summary>
        /// Refresh-token grant. A parsed token is returned as it is, and any other status gives a
        /// token holding only StatusCode. An exception gives null. GetApiResponse checks
        /// AccessToken, not StatusCode, to decide whether to retry.
        /// </summary>
        private async Task<TokenResponse> GetTokenWithRefreshToken(string refreshToken)
        {
            var url = ServerUrl + "/api/v2/token";
            var data =
                "grant_type=refresh_token" +
                "&refresh_token=" + refreshToken +
                "&client_id=" + _config.ClientId;
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(data)
            };
            try
            {
                var response = await _httpClient.SendAsync(request);
                var content = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    TokenResponse token = JsonConvert.DeserializeObject<TokenResponse>(content);
                    if (token != null)
                    {
                        return token;
                    }
                }
                else
                {
                    return new TokenResponse
                    {
                        StatusCode = response.StatusCode
                    };
                }

            }
            catch (Exception e) {
                HandleInternetError(e);
            }
            return null;
        }

        /// <summary>
        /// Asks each configured server in turn about the address. A body of "reserved" stops with
        /// Reserved and leaves CurrentRegion on that server. A non-OK status or an exception stops
        /// with Error, and any other OK body moves on to the next server. Available is returned
        /// only when every server passes, with CurrentRegion left on the last one.
        /// </summary>
        public async Task<EmailAvailability> CheckEmailAvailability(string email)
        {
            EmailData emailInfo = new() { Email = email };
            foreach (PtmApiServer server in _config.Servers)
            {
                CurrentRegion = server.Region;
                var url = ServerUrl + "/api/v2/email/status";                
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(emailInfo), Encoding.UTF8,
                        "application/json")
                };
                request.Headers.Add("X-Client-Id", _config.ClientId);
                try
                {
                    HttpResponseMessage response = await _httpClient.SendAsync(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // The body is a JSON string, so its surrounding quotes are trimmed before
                        // comparing; for example "\"reserved\"" becomes reserved.
                        string status = (await response.Content.ReadAsStringAsync()).Trim('"');
                        if (status == "available")
                        {
                            continue;
                        }

                        if (status == "reserved")
                        {
                            return EmailAvailability.Reserved;
                        }
                    }
                    else
                    {
                        HandleHttpError(response);
                        return EmailAvailability.Error;
                    }
                }
                catch (Exception e)
                {
                    HandleInternetError(e);
                    return EmailAvailability.Error;
                }
            }
            return EmailAvailability.Available;
        }

        /// <summary>
        /// Authenticated call; the raw response, or null, is returned for the caller to judge.
        /// </summary>
        public async Task<HttpResponseMessage?> DeleteAccount()
        {
            var url = ServerUrl + "/api/v2/user";
            var request = new HttpRequestMessage(HttpMethod.Delete, url);
            return await GetApiResponse(request);
        }

        /// <summary>
        /// Unauthenticated call whose path is built from the type and action, with the request id
        /// appended when one is given. For example, type x, action start and id 7 give
        /// .../external-auth/x/start/7. Any exception becomes null.
        /// </summary>
        public async Task<HttpResponseMessage?> ExternalAuthentication(string authenticationType, string action, string? requestId = null)
        {
            var url = $"{ServerUrl}/api/v1/external-auth/{authenticationType}/{action}";
            if (!string.IsNullOrEmpty(requestId))
            {
                url += "/" + requestId;    
            }
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
            
            request.Headers.Add("X-Client-Id", _config.ClientId);
            try
            {
                return await _httpClient.SendAsync(request);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches execution records with optional filters. With both filters the query is
        /// ?lastModified=&lt;timestamp&gt;&amp;guid=&lt;escaped guid&gt;, joined with &amp; in that
        /// order. With neither there is no query string. A parse exception is logged and, like any
        /// non-OK status, yields null.
        /// </summary>
        public async Task<ExecutionList> GetExecution(DateTime? lastModified = null, string? guid = null)
        {
            var url = ServerUrl + "/api/v1/execution";
            var parameters = new List<string>();
            if (lastModified != null)
            {
                parameters.Add($"lastModified={TimeUtils.DateTimeToUnixTimestamp(lastModified.Value)}");
            }

            if (guid != null)
            {
                parameters.Add("guid=" + Uri.EscapeDataString(guid));
            }

            if (parameters.Count > 0)
            {
                url += "?" + string.Join('&', parameters);
            }
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var response = await GetApiResponse(request);
            if (response == null)
            {
                return null;
            }
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                ExecutionList result = null;
                try
                {
                    result = JsonConvert.DeserializeObject<ExecutionList>(content);
                }
                catch (Exception e)
                {
                    DebugUtilities.DebugLog(e.Message ?? "");
                }
                
                if (result != null)
                {
                    return result;
                }
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                OnUnauthorizedAction?.Invoke(this, EventArgs.Empty);                
            }
            else
            {
                HandleHttpError(response);
            }
            return null;
        }
        
        /// <summary>
        /// Lists programs as ProgramMetaData carrying only the guid and the validity window. A
        /// reply with no programs array gives an empty array, while failures give null.
        /// </summary>
        public async Task<ProgramMetaData[]?> GetPrograms()
        {
            var url = ServerUrl + "/api/v1/program";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var response = await GetApiResponse(request);
            if (response == null)
            {
                return null;
            }
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<ProgramList>(content);
                if (result != null)
                {
                    var programList = new List<ProgramMetaData>();
                    foreach (var program in result.Programs ?? [])
                    {
                        programList.Add(new ProgramMetaData
                        {
                            Guid = program.Guid,
                            EndDate = program.ValidToUtc,
                            StartDate = program.ValidFromUtc
                        });
                    }
                    return programList.ToArray();
                }
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                OnUnauthorizedAction?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HandleHttpError(response);
            }
            return null;
        }
        
        /// <summary>
        /// Returns the parsed profile on OK and null otherwise; a 401 here also raises
        /// OnUnauthorizedAction.
        /// </summary>
        public async Task<UserData?> GetUserData()
        {
            var url = ServerUrl + "/api/v2/user";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var response = await GetApiResponse(request);
            if (response == null)
            {
                return null;
            }
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<UserData>(content);
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                OnUnauthorizedAction?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HandleHttpError(response);
            }
            return null;
        }

        /// <summary>
        /// Links an email to the signed-in account. The availability check leaves CurrentRegion on
        /// the server where it stopped. If that is ApiRegion.Usa and the result is anything but
        /// Available, the invalid-region alert is shown and false is returned. Otherwise the link
        /// request is always sent to ApiRegion.Row.
        /// </summary>
        public async Task<bool> LinkAccount(string email, string password = null)
        {
            var availability = await CheckEmailAvailability(email);

            if (availability != EmailAvailability.Available && CurrentRegion == ApiRegion.Usa)
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    await UIServices.DisplayAlert("", AppResources.LinkEmailView_Popup_InvalidRegion_Message, "OK");
                });
                // Both paths out of the check set the region back to Row, including this early
                // return.
                CurrentRegion = ApiRegion.Row;
                return false;
            }
            
            CurrentRegion = ApiRegion.Row;
            // Without a password only a free address can be linked; a reserved address or an Error
            // result returns false here.
            if (password == null && availability != EmailAvailability.Available)
            {
                return false;
            }

            var data = new LinkAccountRequest
            {
                Email = email,
                Password = password
            };
            var url = ServerUrl + "/api/v2/user/link";
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8,
                    "application/json")
            };
            request.Headers.Add("X-Client-Id", _config.ClientId);
            var response = await GetApiResponse(request);
            if (response == null)
            {
                return false;
            }
            // Success is signalled by 204 No Content, not by 200.
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return true;
            }
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                OnUnauthorizedAction?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HandleHttpError(response);
            }

            return false;
        }

        /// <summary>
        /// Tries the credentials on each configured server in order. A null token stops with
        /// ConnectionError, and OK saves the token and returns that region. A 401 stops with
        /// UnverifiedEmail for that region, and any other status moves on to the next server.
        /// Running out of servers gives InvalidCredentials, with CurrentRegion left on the last
        /// server tried.
        /// </summary>
        public async Task<(LoginResult, ApiRegion?)> LoginWithCredentials(string email, string password)
        {
            foreach (PtmApiServer server in _config.Servers)
            {
                CurrentRegion = server.Region;
                TokenResponse token = await GetToken(email, password);
                if (token == null)
                {
                    return (LoginResult.ConnectionError, null);
                }

                if (token.StatusCode == HttpStatusCode.OK)
                {
                    _db.SaveSessionToken(token, _db.SessionTokenRemembered);
                    return (LoginResult.Success, server.Region);
                }

                if (token.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return (LoginResult.UnverifiedEmail, server.Region);
                }
            }
            return (LoginResult.InvalidCredentials, null);
        }
        
        /// <summary>
        /// Checks the stored token against each server's verify endpoint and returns the first
        /// region that accepts it.
        /// </summary>
        public async Task<(LoginResult, ApiRegion?)> LoginWithToken()
        {
            TokenResponse token = _db.GetSessionToken();
            if (token == null || token.AccessToken == null)
            {
                return (LoginResult.InvalidCredentials, null);
            }

            foreach (PtmApiServer server in _config.Servers)
            {
                CurrentRegion = server.Region;
                var url = ServerUrl + "/api/v2/token/verify";
       
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                // Passing false stops a 401 from one region deleting the token before the other
                // regions are tried. A refresh attempt still happens inside GetApiResponse.
                var response = await GetApiResponse(request, false);
                if (response == null)
                {
                    return (LoginResult.ConnectionError, null);
                }
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return (LoginResult.Success, server.Region);
                }
            }
            // The token is removed only after every region has refused it.
            _db.RemoveSessionToken();
            return (LoginResult.InvalidCredentials, null);
        }

        /// <summary>
        /// Sends a DELETE to the token endpoint of the current region. This method clears the local
        /// token only through the 401 handling in GetApiResponse.
        /// </summary>
        public async Task<HttpResponseMessage?> Logout()
        {
            var url = ServerUrl + "/api/v2/token";
            var request = new HttpRequestMessage(HttpMethod.Delete, url);
            return await GetApiResponse(request);
        }

        /// <summary>
        /// Uploads executions; a null list is serialized as JSON null. On OK, each item of the
        /// server's reply is passed to UpdateExecutionId.
        /// </summary>
        public async Task PostExecution(ExecutionList? execution)
        { 
            var url = ServerUrl + "/api/v1/execution";
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(execution), Encoding.UTF8,
                    "application/json")
            };

            var response = await GetApiResponse(request);

            if (response == null)
            {
                return;
            }
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var content = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<ExecutionList>(content);
                // The pattern requires both a parsed reply and a non-null Items list.
                if (result is {Items: not null})
                {
                    foreach (var item in result.Items)
                    {
                        _db.UpdateExecutionId(item);
                    }
                }
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                OnUnauthorizedAction?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                HandleHttpError(response);
            }
        }

        /// <summary>
        /// Unauthenticated call, sent only to the server of the current region; the raw response is
        /// returned, or null after an exception.
        /// </summary>
        public async Task<HttpResponseMessage?> ResendVerificationEmail(string email)
        {
            EmailData emailInfo = new() { Email = email };
            var url = ServerUrl + "/api/v2/email/resend-verify";
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(emailInfo), Encoding.UTF8,
                    "application/json")
            };
            request.Headers.Add("X-Client-Id", _config.ClientId);
            try
            {
                return await _httpClient.SendAsync(request);
            }
            catch (Exception e)
            {
                HandleInternetError(e);
            }

            return null;
        }

        /// <summary>
        /// An address free in every region has no account, so an alert is shown and Available is
        /// returned without a request. The request goes to the region where the address was found
        /// reserved; CheckEmailAvailability moves CurrentRegion, so it is put back for the session.
        /// </summary>
        public async Task<EmailAvailability> RequestPasswordReset(string email)
        {
            EmailData emailInfo = new() { Email = email };
            var region = CurrentRegion;
            var availability = await CheckEmailAvailability(email);
            var url = ServerUrl + "/api/v2/password/request-reset";
            CurrentRegion = region;
            if (availability == EmailAvailability.Available)
            {
                MainThread.BeginInvokeOnMainThread(async () =>  {
                    await UIServices.DisplayAlert(AppResources.PasswordReset_Popup_Title, 
                        AppResources.PasswordReset_Popup_Text, AppResources.PasswordReset_Popup_Button);
                });
                return availability;
            }

            if (availability == EmailAvailability.Reserved)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(emailInfo), Encoding.UTF8,
                        "application/json")
                };
                request.Headers.Add("X-Client-Id", _config.ClientId);
                try
                {
                    var response = await _httpClient.SendAsync(request);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return EmailAvailability.Reserved;
                    }
                }
                catch (Exception e)
                {
                    HandleInternetError(e);
                }
            }
            // Reached for an Error result from the check, a non-OK reset reply or an exception.
            return EmailAvailability.Error;
        }

        /// <summary>
        /// Creates an account without a bearer token and returns the raw response, or null on
        /// exception. The EULA timestamp is never set here, so it is sent as 0.
        /// </summary>
        public async Task<HttpResponseMessage?> Signup(string email, string password, string lang)
        {
            UserCreateData userInfo = new()
            {
                Email = email, Password = password, Language = lang
            };

            var url = ServerUrl + "/api/v2/user";
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(userInfo), Encoding.UTF8,
                    "application/json")
            };
            request.Headers.Add("X-Client-Id", _config.ClientId);
            try
            {
                return await _httpClient.SendAsync(request);
            }
            catch (Exception e)
            {
                HandleInternetError(e);
            }

            return null;
        }

        /// <summary>
        /// Sends a PUT built from only the email, language and EULA timestamp. UserData drops null
        /// strings, while EmailVerified and HasPassword are written as false. Any 2xx status counts
        /// as success, and a null argument returns false without sending a request.
        /// </summary>
        public async Task<bool> UpdateUserInfo(UserData updateInfo)
        {
            var url = ServerUrl + "/api/v2/user";
            if (updateInfo != null)
            {
                var data = new UserData()
                {
                    Email = updateInfo.Email, Language = updateInfo.Language,
                    EulaAcceptedTimestamp = updateInfo.EulaAcceptedTimestamp
                };
                var request = new HttpRequestMessage(HttpMethod.Put, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8,
                        "application/json")
                };

                var response = await GetApiResponse(request);
                if (response == null)
                {
                    return false;
                }

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    OnUnauthorizedAction?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    HandleHttpError(response);
                }
            }

            return false;
        }
    }
}
