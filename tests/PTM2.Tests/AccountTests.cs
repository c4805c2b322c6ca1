using Xunit;

namespace PTM2.Tests
{
    public class AccountTests(PtmServer server) : IClassFixture<PtmServer>
    {
        [Fact]
        public void EmailLoginOfAVerifiedUserOpensTheMainPage()
        {
            var output = new PhoneRun().Run("tap 3", "toggle 1", "tap 2", "tap 5",
                "type 1 anna@example.com", "type 2 Passw0rd!", "tap 3");

            Assert.Contains("(ExerciseView)", PhoneRun.LastPage(output));
        }
    }
}
