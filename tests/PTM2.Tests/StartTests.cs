using Xunit;

namespace PTM2.Tests
{
    public class StartTests(PtmServer server) : IClassFixture<PtmServer>
    {
        [Fact]
        public void AnAccountStoredWithoutASessionStartsOnLandingWithItsProgramsLoaded()
        {
            // BankID without remembering the login, then Anna's e-mail account linked: her programs
            // are downloaded and the account is stored, the session is not.
            var phone = new PhoneRun();
            phone.Run([.. BankIdTests.ToBankId, "toggle 1", "tap 2", "wait 5", "wait 2",
                "tap 2", "type 1 anna@example.com", "type 2 Passw0rd!", "tap 4", "wait 1", "tap 1", "wait 3"]);

            // The next start opens LandingView, which goes on to BankID; the programs load with the
            // stored account's key, and their exercises are reminded of.
            var output = phone.Run("wait 1");
            Assert.DoesNotContain("Unhandled exception", output);
            Assert.Matches(@"reminder scheduled for .*, [1-9]\d* pending", output);
            Assert.StartsWith("==== BankID (BankIdView)", PhoneRun.LastPage(output));
        }

        [Fact]
        public void LandingAsksForTheTermsAppliesTheLanguageAndCountryAndSwedenContinuesToBankId()
        {
            // Continue, then Finnish and Sweden from the lists, the terms accepted, continue; back,
            // the first country of the list (Afghanistan), continue; create an account.
            var phone = new PhoneRun();
            var output = phone.Run(["tap 5", "alert yes", "tap 1", "tap 3", "tap 2", "tap 117", .. PhoneRun.ToLogin,
                "back", "tap 2", "tap 1", "tap 5", "tap 5", "type 1 landing@example.com", "type 2 secret1", "tap 3"]);

            Assert.Contains("You must accept the terms of use to continue.", output[..output.IndexOf("> alert yes")]);
            Assert.Contains("[1] > suomi (Suomi)\nSelect country\n[2] > Sweden", output);
            Assert.Contains("(BankIdView) ====", output[..output.IndexOf("> back")]);
            Assert.Contains("==== Log in (LoginView)", output[output.IndexOf("> back")..]);
            var settings = phone.InHome(db => db.GetSettings());
            Assert.Equal("fi-FI", settings.Language);
            Assert.Equal("AF", settings.Country);
            // The phone's United States was left for other countries, so the new account's region
            // is the rest of the world.
            Assert.Contains("Your data will be stored in the EU.", PhoneRun.LastPage(output));

            // A phone culture with no region identifier of its own (English in Sweden) starts with
            // Sweden chosen.
            var swedish = new PhoneRun { Lang = "en_SE.UTF-8" }.Run("show");
            Assert.Contains("Select country\n[2] > Sweden", PhoneRun.LastPage(swedish));
        }
    }
}
