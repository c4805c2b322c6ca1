/*
 * Account tests run the app through scripted commands, using PhoneRun, against the server fixture.
 * They check the printed pages and alerts, and they check server state with direct HTTP calls. The
 * fixture is shared by the whole class through IClassFixture, so accounts one test creates stay
 * for the others, and each test uses addresses of its own. MailLink reads the mails the server
 * prints to its output, and NewUser uses such a link to create an already confirmed account. Drive
 * runs a first batch of commands, then the given action, then the remaining commands.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Xunit;

namespace PTM2.Tests
{
    public class AccountTests(PtmServer server) : IClassFixture<PtmServer>
    {
        /// <summary>
        /// One client is shared by all tests and used for the direct calls to the server that check
        /// or change state behind the app's back.
        /// </summary>
        static readonly HttpClient Http = new();

        static readonly string[] ToLogin = PhoneRun.ToLogin;

        static string[] Login(string email, string password = "secret1") => PhoneRun.Login(email, password);

        /// <summary>
        /// Runs the phone against the server at url (the fixture's unless given), and does between
        /// once the first commands are done and the page shows the text shows (when given).
        /// </summary>
        static string Drive(PhoneRun phone, string[] first, Action between, string[] then, string? url = null, string? shows = null) =>
            phone.Drive(url, (first, shows ?? "", between), (then, "", null));

        /// <summary>
        /// The link in the last mail the server printed to the address, once it has printed count
        /// mails there (its output arrives a moment after it answers).
        /// </summary>
        string MailLink(string email, int count = 1)
        {
            // Must match the header line that Store.PrintMail prints exactly, or no mail is ever
            // found.
            string header = $"----- e-mail to {email} -----";
            // Polls every 100 ms; once the ten-second deadline has passed, the assertion at the
            // end of the loop fails the test.
            for (var until = DateTime.Now.AddSeconds(10); ; Thread.Sleep(100))
            {
                lock (server.Output)
                {
                    // When the header has not been printed yet, LastIndexOf gives -1 and Skip(-1)
                    // skips nothing, so a link from another address can be picked up here; the
                    // count check below keeps it from being returned, because that count is then
                    // 0.
                    var link = server.Output.Skip(server.Output.LastIndexOf(header)).FirstOrDefault(l => l.StartsWith("http"));
                    // With count 2, a link from the first mail is already found, but the loop
                    // waits until the second header appears; from then on the link comes from the
                    // last mail.
                    if (server.Output.Count(l => l == header) >= count && link != null)
                        return link;
                }
                Assert.True(DateTime.Now < until, $"no mail {count} to {email}");
            }
        }

        /// <summary>A verified user in the rest-of-world region, password secret1.</summary>
        void NewUser(string email)
        {
            // Creating the account makes the server print a verification mail; the GET of its link
            // then sets the account's Verified flag.
            var created = Http.PostAsJsonAsync(server.Url + "/row/api/v2/user", new { email, password = "secret1", language = "en" }).Result;
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            Assert.Equal(HttpStatusCode.OK, Http.GetAsync(MailLink(email)).Result.StatusCode);
        }

        /// <summary>A password grant at the rest-of-world server: the access token, or null when refused.</summary>
        string? Token(string email) => server.Token(email, "secret1");

        static string StoredToken(PhoneRun phone) => phone.InHome(db => db.GetSessionToken().AccessToken);

        [Fact]
        public void EmailLoginOfAVerifiedUserOpensTheMainPage()
        {
            var output = new PhoneRun().Run(Login("anna@example.com", "Passw0rd!"));

            Assert.Contains("(ExerciseView)", PhoneRun.LastPage(output));
        }

        [Fact]
        public void EmailLoginWithAWrongPasswordAlertsAndAnUnverifiedUserIsAskedToConfirm()
        {
            var output = new PhoneRun().Run([.. Login("anna@example.com", "wrong"), "alert yes",
                "type 1 ben@example.com", "type 2 Passw0rd!", "tap 3"]);

            Assert.Contains("Wrong e-mail address or password.", output);
            Assert.StartsWith("==== Confirm account (ConfirmAccountView)", PhoneRun.LastPage(output));
        }

        [Fact]
        public void WithTheServerDownLoginAndPasswordResetAlertTheFailure()
        {
            // Port 1 on the loopback address is used because no server is expected to listen
            // there, so both the login and the reset request fail to connect.
            var output = Drive(new PhoneRun(), [.. Login("anna@example.com", "Passw0rd!"), "alert yes",
                "tap 4", "alert yes", "alert yes"], () => { }, [], "http://127.0.0.1:1");

            Assert.Contains("Could not connect to the server.", output);
            Assert.Contains("The reset link could not be sent.", output);
        }

        [Fact]
        public void TheStoredSessionLogsInOnTheNextStartAndARefusedOneGoesToLanding()
        {
            var phone = new PhoneRun();
            phone.Run(Login("anna@example.com", "Passw0rd!"));

            var next = phone.Run("show");
            Assert.DoesNotContain("Password:", next);
            Assert.Contains("(ExerciseView)", PhoneRun.LastPage(next));

            // Overwrites the stored tokens with a value the server never issued, so the access
            // token and the refresh grant are both refused on the next start.
            using (var db = new SQLite.SQLiteConnection(Path.Combine(phone.Home, "db.sqlite")))
                db.Execute("UPDATE TokenResponse SET AccessToken = ?, RefreshToken = ?", "refused", "refused");
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(phone.Run("show")));
        }

        [Fact]
        public void ForgotPasswordChecksTheAddressAndSendsTheResetMail()
        {
            var output = new PhoneRun().Run([.. ToLogin, "type 1 anna@", "tap 4", "alert yes",
                "type 1 anna@example.com", "tap 4", "alert yes", "alert yes",
                "type 1 nobody@example.com", "tap 4", "alert yes", "alert yes"]);

            Assert.Contains("Enter a valid e-mail address.", output);
            Assert.Contains("Send a password reset link to anna@example.com?", output);
            Assert.Contains("A password reset link was sent to anna@example.com.", output);
            // The region segment in the link comes from the route group that took the request,
            // which shows that the reset went to the rest-of-world server.
            Assert.Contains("/row/reset-password?token=", MailLink("anna@example.com"));
            Assert.Contains("No account was found with this e-mail address.", output);
        }

        [Fact]
        public void AfterAResetRequestFromLinkEmailTheSessionLogsOutInItsOwnRegion()
        {
            var phone = new PhoneRun();
            // Signs in with BankID, so the session belongs to a BankID identity rather than to an
            // e-mail login.
            phone.Run(BankIdTests.SignInOnThisPhone);
            string token = StoredToken(phone);

            // Use an existing account, forgot password for an address no region has, back, log out.
            var output = phone.Run("tap 2", "type 1 nobody@example.com", "tap 3", "alert yes", "alert yes", "tap 5", "tap 3");

            Assert.Contains("No account was found with this e-mail address.", output);
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(output));
            var user = new HttpRequestMessage(HttpMethod.Get, server.Url + "/row/api/v2/user");
            user.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // After logging out, the server no longer knows the stored access token and answers
            // 401.
            Assert.Equal(HttpStatusCode.Unauthorized, Http.SendAsync(user).Result.StatusCode);
        }

        [Fact]
        public void CreateAccountChecksTheFormThenSignsUpInTheChosenRegion()
        {
            var output = new PhoneRun().Run([.. ToLogin, "tap 5", "type 1 new@", "type 2 abc", "tap 3",
                "type 1 anna@example.com", "type 2 secret1", "tap 3",
                "type 1 signup@example.com", "tap 3", "tap 2", "tap 3", "back"]);

            Assert.Contains("The e-mail address is not valid.", output);
            Assert.Contains("The password does not meet the requirements.", output);
            Assert.Contains("An account with this e-mail address already exists.", output);
            // The phone's country (United States) preselects the USA; the user picks the rest of the world.
            Assert.Contains("Your data will be stored in the USA.", output);
            Assert.Contains("Your data will be stored in the EU.", output);
            Assert.Contains("(ConfirmAccountView)", output);
            Assert.StartsWith("==== Log in (LoginView)", PhoneRun.LastPage(output));
            Assert.Contains("/row/verify-email?token=", MailLink("signup@example.com"));
        }

        [Fact]
        public void SignUpRefusedByTheServerAlerts()
        {
            var output = Drive(new PhoneRun(), [.. ToLogin, "tap 5", "type 1 race@example.com", "type 2 secret1", "tap 3"],
                () => NewUser("race@example.com"), ["tap 3"]);

            Assert.Contains("(ChooseRegionView)", output);
            Assert.Contains("The account could not be created.", PhoneRun.LastPage(output));
        }

        [Fact]
        public void ConfirmAccountThroughTheMailedLinkThenLogsIn()
        {
            var output = Drive(new PhoneRun(), [.. ToLogin, "tap 5", "type 1 confirm@example.com", "type 2 secret1",
                    "tap 3", "tap 2", "tap 3", "tap 1", "alert yes", "tap 2", "alert yes", "alert yes"],
                () => Assert.Equal(HttpStatusCode.OK, Http.GetAsync(MailLink("confirm@example.com", 2)).Result.StatusCode),
                ["tap 1"]);

            Assert.Contains("Your e-mail address is not confirmed yet.", output);
            Assert.Contains("A confirmation e-mail was sent to confirm@example.com.", output);
            Assert.Contains("(ExerciseView)", PhoneRun.LastPage(output));
        }

        [Fact]
        public void LogOutOfAnUnconfirmedAccountWithASessionOffersToDeleteIt()
        {
            NewUser("linked@example.com");
            var phone = new PhoneRun();
            phone.Run(Login("linked@example.com"));
            // The account takes a new address elsewhere, not yet confirmed; the session stays.
            var link = new HttpRequestMessage(HttpMethod.Post, server.Url + "/row/api/v2/user/link")
            {
                Content = JsonContent.Create(new { email = "unconfirmed@example.com", password = (string?)null })
            };
            link.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token("linked@example.com"));
            // With a null password and a free address, the server changes the account's address
            // and clears Verified, but it revokes no tokens, so the phone's session stays valid.
            Assert.Equal(HttpStatusCode.NoContent, Http.SendAsync(link).Result.StatusCode);

            var output = phone.Run("tap 3", "alert yes");

            Assert.Contains("(ConfirmAccountView)", output);
            Assert.Contains("Your account is not confirmed yet. Do you want to delete it?", output);
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(output));
            var status = Http.PostAsJsonAsync(server.Url + "/row/api/v2/email/status", new { email = "unconfirmed@example.com" }).Result;
            // After the account is deleted, the address is free again, and the status endpoint
            // answers with the JSON string available.
            Assert.Contains("available", status.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AccountPageShowsTheAccountAndLogsOutOrDeletesIt()
        {
            NewUser("page@example.com");
            var output = new PhoneRun().Run([.. Login("page@example.com"), "menu", "tap 4", "tap 3", "back",
                "tap 1", "toggle 1", "tap 2", "alert no", "toggle 1", "back", "tap 2", "alert yes"]);

            // The output is cut from the Account page header, so that the address typed earlier on
            // the login page cannot satisfy these checks.
            var account = output[output.IndexOf("==== Account (AccountView)")..];
            Assert.Contains("page@example.com", account);
            Assert.Contains("Region: Rest of the world", account);
            Assert.Contains("Your data is stored in the EU.", account);
            Assert.Contains("(SavedUserInfoView)", output);
            Assert.Contains("your account will be deleted", output);
            Assert.Contains("Do you want to log out?", output);
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(output));
            // Logging out only ends the session, so a password grant still succeeds.
            Assert.NotNull(Token("page@example.com"));

            output = new PhoneRun().Run([.. Login("page@example.com"), "menu", "tap 4", "tap 4", "alert yes"]);
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(output));
            // Deleting the account removes the user, so the password grant is refused and Token
            // gives null.
            Assert.Null(Token("page@example.com"));
        }

        [Fact]
        public void ARefusedTokenEndsTheSessionWithTheAlert()
        {
            var phone = new PhoneRun();
            var output = Drive(phone, Login("anna@example.com", "Passw0rd!"), () =>
            {
                // Deleting the token with its own Bearer value ends that session's access and
                // refresh entries. When the app then taps, it can neither use nor refresh its
                // token and shows the Session expired alert.
                var logout = new HttpRequestMessage(HttpMethod.Delete, server.Url + "/row/api/v2/token");
                logout.Headers.Authorization = new AuthenticationHeaderValue("Bearer", StoredToken(phone));
                Assert.Equal(HttpStatusCode.OK, Http.SendAsync(logout).Result.StatusCode);
            }, ["tap 1", "alert yes"], shows: "# Next");

            Assert.Contains("Session expired", output);
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(output));
            // The next start also lands on LandingView, because the ended session was not kept as
            // a stored login.
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(phone.Run("show")));
        }
    }
}
