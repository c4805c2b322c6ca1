using PTM2.Models;
using PTM2.Services;
using Xunit;

namespace PTM2.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensLandingWithoutASessionAndLogsInWithOne()
        {
            var phone = new PhoneRun();
            Assert.StartsWith("====  (LandingView)", PhoneRun.LastPage(phone.Run("show")));

            phone.InHome(db =>
            {
                db.SaveUserAccount(new Account { Email = "anna@example.com", Identifier = "anna@example.com", EmailVerified = true });
                db.SaveSessionToken(new TokenResponse { AccessToken = "stored", RefreshToken = "stored", ExpiresIn = 3600 });
                return 0;
            });

            // LoginView logs in with the stored session at once; with no server that still counts.
            Assert.Contains("(ExerciseView) ====", phone.Run("quit"));
        }
    }
}
