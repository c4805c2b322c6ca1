/*
 * Drives a scripted phone through BankID sign-in against one shared server, then checks what ended
 * up on the phone and at the server. The static command arrays build on each other by spreading,
 * so SignInOnThisPhone replays PhoneRun.ToLogin and ToBankId before its own steps. Each test reads
 * the text output of a run, mostly only its last page. Some tests also call the server over HTTP,
 * either with the token the phone stored or to approve a pending BankID order.
 */
using Newtonsoft.Json.Linq;
using PTM2.Models;
using Xunit;

namespace PTM2.Tests
{
    /// <summary>
    /// xUnit creates the PtmServer fixture once and hands that same instance to every test here, so
    /// all of them share one server and its state.
    /// </summary>
    public class BankIdTests(PtmServer server) : IClassFixture<PtmServer>
    {
        /// <summary>Landing page: Sweden, terms accepted, continue (opens BankIdView).</summary>
        public static readonly string[] ToBankId = ["tap 2", "tap 117", .. PhoneRun.ToLogin];

        /// <summary>Signs in with the BankID app on this phone; ends on LinkEmailView.</summary>
        public static readonly string[] SignInOnThisPhone = [.. ToBankId, "tap 2", "wait 5", "wait 2"];

        [Fact]
        public async Task BankIdOnThisPhoneStoresTheSessionAndRememberedLoginSkipsBankIdNextStart()
        {
            var phone = new PhoneRun();
            // The BankID account has no e-mail address yet, which is why sign-in ends on the page
            // for linking one.
            Assert.StartsWith("====  (LinkEmailView)", PhoneRun.LastPage(phone.Run(SignInOnThisPhone)));

            // The account's Email must come back empty and its region must be Row, the region
            // whose API path the request below uses.
            var (account, token) = phone.InHome(db => (db.GetUserAccount(), db.GetSessionToken()));
            Assert.Equal(("", ApiRegion.Row), (account.Email, account.AccountRegion));
            // Calling the server directly shows that it accepts the stored access token, and that
            // sign-in set the user's language and recorded the EULA acceptance.
            var request = new HttpRequestMessage(HttpMethod.Get, server.Url + "/row/api/v2/user");
            request.Headers.Add("Authorization", "Bearer " + token.AccessToken);
            var user = JObject.Parse(await (await new HttpClient().SendAsync(request)).Content.ReadAsStringAsync());
            Assert.Equal("en-US", (string?)user["language"]);
            Assert.True((long)user["eulaAcceptedTimestamp"]! > 0);

            // Login remembered: the next start signs in with the stored session, no BankID page.
            var next = phone.Run("wait 1");
            // A second Run on the same PhoneRun starts from what the first run stored.
            Assert.DoesNotContain("(BankIdView)", next);
            Assert.StartsWith("====  (LinkEmailView)", PhoneRun.LastPage(next));
        }

        [Fact]
        public void ATokenRefreshedAfterALoginNotRememberedIsNotStored()
        {
            // Access tokens live 8 seconds; adding an e-mail after that refreshes the token.
            var phone = new PhoneRun();
            // The lifetime setting holds only inside this using block. "wait 9" outlasts it, so
            // the e-mail step must refresh the token. "toggle 1" before continuing is what sets
            // this script apart from SignInOnThisPhone.
            using (PtmServer.With("TokenLifetime", "8"))
                phone.Run([.. ToBankId, "toggle 1", "tap 2", "wait 5", "wait 2", "wait 9",
                    "tap 1", "type 1 refreshed@example.com", "tap 2", "wait 2"]);

            // With no token stored, the next start falls back to the BankID page.
            Assert.Null(phone.InHome(db => db.GetSessionToken()));
            Assert.StartsWith("==== BankID (BankIdView)", PhoneRun.LastPage(phone.Run("wait 1")));
        }

        [Fact]
        public void BankIdOnAnotherDeviceShowsAChangingQrCodeAndTheSignStepUntilApprovedAndCancelEndsTheOrder()
        {
            // Posts to the server's approve endpoint, with an optional step query, and fails the
            // test unless the answer is a success status.
            void Approve(string step) => Assert.True(new HttpClient().PostAsync(server.Url + "/bankid/approve" + step, null).Result.IsSuccessStatusCode);
            // Each tuple pairs commands with a text and an optional callback. The first callback
            // moves the order to the sign step, which the next page shows as the security-code
            // prompt. The second callback approves the order, which leads on to LinkEmailView.
            var output = new PhoneRun().Drive(null,
                ([.. ToBankId, "tap 3", "wait 3"], "(QR code: bankid.", () => Approve("?step=sign")),
                (["wait 1"], "Enter your security code in the BankID app", () => Approve("")),
                (["wait 1"], "(LinkEmailView)", null),
                ([], "", null));

            // Collects the payload of every QR code printed; more than one distinct value shows
            // that the code changed between polls.
            var codes = System.Text.RegularExpressions.Regex.Matches(output, @"\(QR code: (bankid\.[^)]+)\)").Select(m => m.Groups[1].Value);
            Assert.True(codes.Distinct().Count() > 1);
            Assert.StartsWith("====  (LinkEmailView)", PhoneRun.LastPage(output));

            // The cancelled text comes once the polling has stopped.
            var cancelled = new PhoneRun().Run([.. ToBankId, "tap 3", "tap 1", "wait 3"]);
            // Once the order is cancelled, a later approval at the server no longer succeeds.
            Assert.Contains("The login was cancelled.", PhoneRun.LastPage(cancelled));
            Assert.False(new HttpClient().PostAsync(server.Url + "/bankid/approve", null).Result.IsSuccessStatusCode);
        }

        [Fact]
        public void ExternalLoginViewsBankIdButtonOpensBankIdView()
        {
            // Landing (United States), terms accepted, continue to LoginView; its BankID button.
            var output = new PhoneRun().Run([.. PhoneRun.ToLogin, "tap 7", "tap 1"]);
            // Both pages must appear: the external login page along the way, and BankIdView as the
            // last page.
            Assert.Contains("(ExternalLoginView) ====", output);
            Assert.Contains("(BankIdView) ====", PhoneRun.LastPage(output));
        }

        [Fact]
        public void LinkEmailAfterBankIdRefusesTakenAddressesThenLinksAnExistingAccount()
        {
            // Carl's address belongs to the USA region and is refused with an alert. Anna's
            // belongs to this region, so the account is linked by entering her password, first
            // wrong and then right, and the run ends on the exercises page.
            var output = new PhoneRun().Run([.. SignInOnThisPhone,
                "tap 1", "type 1 carl@example.com", "tap 2", "wait 1",          // taken in the USA region
                "alert yes", "wait 1", "tap 1", "tap 1", "type 1 anna@example.com", "tap 2", "wait 1", // taken here
                "tap 1", "tap 2", "type 2 wrongpass", "tap 4", "wait 1",
                "tap 1", "tap 2", "type 2 Passw0rd!", "tap 4", "wait 1", "tap 1", "wait 2"]);

            Assert.Contains("This e-mail address belongs to an account in another region.", output);
            Assert.Contains("The e-mail address could not be linked to your account.", output);
            Assert.Contains("Wrong e-mail address or password.", output);
            Assert.Contains("(ExerciseView)", PhoneRun.LastPage(output));
        }
    }
}
