using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using PTM2.Backends.PtmApi;
using PTM2.Models;
using PTM2.Services;
using PTM2.Services.BankID;
using PTM2.ViewModels;
using PTM2.Views;
using Xunit;

namespace PTM2.Tests
{
    public class BankIdTests(PtmServer server) : IClassFixture<PtmServer>
    {
        /// <summary>Landing page: Sweden, terms accepted, continue (opens BankIdView).</summary>
        static readonly string[] ToBankId = ["tap 2", "tap 117", .. PhoneRun.ToLogin];

        /// <summary>Signs in with the BankID app on this phone; ends on LinkEmailView.</summary>
        static readonly string[] SignInOnThisPhone = [.. ToBankId, "tap 2", "wait 5", "wait 2"];

        static PtmApi Api(string url) => new(new SQLiteDB(), new HttpClient(), Options.Create(new PtmApiConfig
            {
                ClientId = "ptm2-app",
                Servers = [new() { Region = ApiRegion.Row, Url = url + "/row" }, new() { Region = ApiRegion.Usa, Url = url + "/usa" }]
            }));

        [Fact]
        public async Task BankIdOnThisPhoneStoresTheSessionAndRememberedLoginSkipsBankIdNextStart()
        {
            var phone = new PhoneRun();
            Assert.StartsWith("====  (LinkEmailView)", PhoneRun.LastPage(phone.Run(SignInOnThisPhone)));

            var (account, token) = phone.InHome(db => (db.GetUserAccount(), db.GetSessionToken()));
            Assert.Equal(("", ApiRegion.Row), (account.Email, account.AccountRegion));
            var request = new HttpRequestMessage(HttpMethod.Get, server.Url + "/row/api/v2/user");
            request.Headers.Add("Authorization", "Bearer " + token.AccessToken);
            var user = JObject.Parse(await (await new HttpClient().SendAsync(request)).Content.ReadAsStringAsync());
            Assert.Equal("en-US", (string?)user["language"]);
            Assert.True((long)user["eulaAcceptedTimestamp"]! > 0);

            // Login remembered: the next start signs in with the stored session, no BankID page.
            var next = phone.Run("wait 1");
            Assert.DoesNotContain("(BankIdView)", next);
            Assert.StartsWith("====  (LinkEmailView)", PhoneRun.LastPage(next));
        }

        [Fact]
        public async Task BankIdOnAnotherDeviceShowsAChangingQrCodeUntilApprovedAndCancelEndsTheOrder()
        {
            var bankId = new BankIdService(Api(server.Url));
            var order = (await bankId.CreateAuthRequest(true))!;
            Assert.True(await order.Begin());
            var (_, hint, qr1) = await order.Collect();
            await Task.Delay(1100);
            var (_, _, qr2) = await order.Collect();
            Assert.Equal(HintCode.Pending_OutstandingTransaction, hint);
            Assert.Equal("BankID_RFA1", BankIdMessages.GetMessageCodeKey(order));
            Assert.StartsWith("bankid.", qr1);
            Assert.NotEqual(qr1, qr2);

            // The person approves with the BankID app on the other device.
            Assert.True((await new HttpClient().PostAsync(server.Url + "/bankid/approve", null)).IsSuccessStatusCode);
            Assert.Equal(OrderStatus.Complete, (await order.Collect()).Item1);
            Assert.NotEmpty((await bankId.GetAuthResult(order)).Item1!.Token.AccessToken);

            var cancelled = (await bankId.CreateAuthRequest(true))!;
            await cancelled.Begin();
            await cancelled.Cancel();
            Assert.Equal((null, "BankID_RFA6"), await bankId.GetAuthResult(cancelled));
            Assert.False((await new HttpClient().PostAsync(server.Url + "/bankid/approve", null)).IsSuccessStatusCode);
        }

        [Fact]
        public void ExternalLoginViewsBankIdButtonOpensBankIdView()
        {
            // Landing (United States), terms accepted, continue to LoginView; its BankID button.
            var output = new PhoneRun().Run([.. PhoneRun.ToLogin, "tap 7", "tap 1"]);
            Assert.Contains("(ExternalLoginView) ====", output);
            Assert.Contains("(BankIdView) ====", PhoneRun.LastPage(output));
        }

        [Fact]
        public void LinkEmailAfterBankIdRefusesTakenAddressesThenLinksAnExistingAccount()
        {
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

    public class BankIdMessageTests
    {
        /// <summary>Answers the order's calls: auth with an order, collect with the given reply.</summary>
        sealed class BankIdServer(HttpStatusCode authStatus, string auth, string collect) : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                bool isAuth = request.RequestUri!.AbsolutePath.EndsWith("/auth");
                return Task.FromResult(new HttpResponseMessage(isAuth ? authStatus : HttpStatusCode.OK)
                {
                    Content = new StringContent(isAuth ? auth : collect, Encoding.UTF8, "application/json")
                });
            }
        }

        static async Task<string> MessageKey(bool otherDevice, string collect, HttpStatusCode authStatus = HttpStatusCode.OK,
            string auth = """{"orderRef":"o","autoStartToken":"t"}""")
        {
            var api = new PtmApi(new SQLiteDB(), new HttpClient(new BankIdServer(authStatus, auth, collect)), Options.Create(new PtmApiConfig
            {
                Servers = [new() { Region = ApiRegion.Row, Url = "http://127.0.0.1:9/row" }]
            }));
            var order = (await new BankIdService(api).CreateAuthRequest(otherDevice))!;
            if (await order.Begin())
                await order.Collect();
            return BankIdMessages.GetMessageCodeKey(order);
        }

        static string Pending(string hint) => $$"""{"status":"pending","hintCode":"{{hint}}"}""";
        static string Failed(string hint) => $$"""{"status":"failed","hintCode":"{{hint}}"}""";

        [Fact]
        public async Task StatusHintAndErrorCodesGiveTheRelyingPartyGuidelinesMessages()
        {
            Assert.Equal("BankID_RFA13", await MessageKey(false, Pending("outstandingTransaction")));
            Assert.Equal("BankID_RFA1", await MessageKey(true, Pending("outstandingTransaction")));
            Assert.Equal("BankID_RFA1", await MessageKey(false, Pending("noClient")));
            Assert.Equal("BankID_RFA15B", await MessageKey(false, Pending("started")));
            Assert.Equal("BankID_RFA14B", await MessageKey(true, Pending("started")));
            Assert.Equal("BankID_RFA9", await MessageKey(true, Pending("userSign")));
            Assert.Equal("BankID_RFA21", await MessageKey(false, Pending("userMrtd")));
            Assert.Equal("BankID_RFA8", await MessageKey(true, Failed("expiredTransaction")));
            Assert.Equal("BankID_RFA6", await MessageKey(true, Failed("userCancel")));
            Assert.Equal("BankID_RFA3", await MessageKey(true, Failed("cancelled")));
            Assert.Equal("BankID_RFA16", await MessageKey(true, Failed("certificateErr")));
            Assert.Equal("BankID_RFA17A", await MessageKey(false, Failed("startFailed")));
            Assert.Equal("BankID_RFA17B", await MessageKey(true, Failed("startFailed")));
            Assert.Equal("BankID_RFA22", await MessageKey(true, Failed("somethingNew")));
            // Complete without a token is a failure.
            Assert.Equal("BankID_RFA22", await MessageKey(true, """{"status":"complete"}"""));
            Assert.Equal("BankID_RFA4", await MessageKey(true, "", HttpStatusCode.BadRequest, """{"errorCode":"alreadyInProgress"}"""));
            Assert.Equal("BankID_RFA5", await MessageKey(true, "", HttpStatusCode.ServiceUnavailable, """{"errorCode":"maintenance"}"""));
            Assert.Equal("BankID_RFA22", await MessageKey(true, "", HttpStatusCode.BadGateway, "<html>"));
        }

        [Fact]
        public void EveryMessageHasItsText()
        {
            var texts = new System.Resources.ResourceManager("PTM2.Localizations.AppResources", typeof(App).Assembly);
            foreach (var code in Enum.GetValues<BankIdMessages.UserMessageCodes>())
                Assert.NotNull(texts.GetString(BankIdMessages.GetLocalizationKey(code)));
        }
    }
}
