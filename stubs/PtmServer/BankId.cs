// Stand-in for the PTM server's BankID sign-in (a plain stand-in, not BankID itself).
//
// Shapes (what PtmApi.ExternalAuthentication("bankid", action, requestId) gets back; POST, no body,
// header X-Client-Id; any region, the app uses /row):
//   POST {region}/api/v1/external-auth/bankid/auth
//     200 { "orderRef", "requestId" (= orderRef), "autoStartToken", "qrStartToken", "qrStartSecret" }
//   POST {region}/api/v1/external-auth/bankid/collect/{orderRef}
//     200 { "orderRef", "status": "pending"|"failed"|"complete", "hintCode"?, "qrCode"? }
//         pending:  hintCode "outstandingTransaction" (with qrCode) until the app takes the order,
//                   then "userSign"; failed: hintCode "expiredTransaction" (no approval within
//                   BankIdTimeout, 180 s) or "userCancel" (cancelled); complete: no hintCode, and
//                   "token": { "access_token", "refresh_token", "expires_in", "token_type" }.
//         qrCode = "bankid.<qrStartToken>.<seconds since the order started>.<hex HMAC-SHA256 of the
//                  seconds, keyed with qrStartSecret>", as BankID's animated QR codes are made.
//     404 unknown orderRef
//   POST {region}/api/v1/external-auth/bankid/cancel/{orderRef}
//     200 { "orderRef", "status": "failed", "hintCode": "userCancel" }; 404 unknown.
// The BankID app (on the phone stand-in, or a person with curl for the other device):
//   POST /bankid/approve?autoStartToken=…  or ?orderRef=…  (neither: the newest pending order)
//        &personalNumber=… (an account with this number signs in; default: a new one)
//        &step=complete (default) | sign (the app shows the order: hint userSign) | cancel (userCancel)
//     200 text; 404 no such pending order.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PtmServer
{
    public static class BankId
    {
        private class Order
        {
            public string OrderRef { get; } = Guid.NewGuid().ToString();
            public string AutoStartToken { get; } = Guid.NewGuid().ToString();
            public string QrStartToken { get; } = Guid.NewGuid().ToString();
            public string QrStartSecret { get; } = Guid.NewGuid().ToString();
            public DateTime Started { get; } = DateTime.UtcNow;
            public string Status { get; set; } = "pending";
            public string? HintCode { get; set; } = "outstandingTransaction";
            public object? Token { get; set; }
        }

        private static readonly List<Order> Orders = [];

        /// <summary>How long an order waits for approval before it fails.</summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(180);

        public static void Map(RouteGroupBuilder api, Store store)
        {
            api.MapPost("/api/v1/external-auth/{type}/{action}/{requestId?}", (string type, string action, string? requestId) =>
            {
                if (type != "bankid") return Results.NotFound();
                lock (store)
                {
                    if (action == "auth")
                    {
                        var created = new Order();
                        Orders.Add(created);
                        return Results.Json(new
                        {
                            orderRef = created.OrderRef, requestId = created.OrderRef, autoStartToken = created.AutoStartToken,
                            qrStartToken = created.QrStartToken, qrStartSecret = created.QrStartSecret
                        });
                    }
                    var order = Orders.FirstOrDefault(o => o.OrderRef == requestId);
                    if (order == null) return Results.NotFound();
                    Expire(order);
                    switch (action)
                    {
                        case "collect":
                            return Results.Json(CollectBody(order));
                        case "cancel":
                            if (order.Status == "pending") (order.Status, order.HintCode) = ("failed", "userCancel");
                            return Results.Json(CollectBody(order));
                        default:
                            return Results.NotFound();
                    }
                }
            });
        }

        public static void MapApprove(WebApplication app, Store store)
        {
            app.MapPost("/bankid/approve", (string? autoStartToken, string? orderRef, string? personalNumber, string? step) =>
            {
                lock (store)
                {
                    Orders.ForEach(Expire);
                    var order = Orders.LastOrDefault(o => o.Status == "pending" &&
                        (autoStartToken == null || o.AutoStartToken == autoStartToken) && (orderRef == null || o.OrderRef == orderRef));
                    if (order == null) return Results.Text("No such pending order.\n", statusCode: 404);
                    switch (step ?? "complete")
                    {
                        case "sign":
                            order.HintCode = "userSign";
                            break;
                        case "cancel":
                            (order.Status, order.HintCode) = ("failed", "userCancel");
                            break;
                        default:
                            personalNumber ??= Random.Shared.NextInt64(190000000000, 200999999999).ToString();
                            var user = store.Users.FirstOrDefault(u => u.PersonalNumber == personalNumber);
                            if (user == null)
                            {
                                user = new User { PersonalNumber = personalNumber, Region = "row" };
                                store.Users.Add(user);
                            }
                            order.Token = store.IssueToken(user, user.Region);
                            (order.Status, order.HintCode) = ("complete", null);
                            break;
                    }
                    return Results.Text($"Order {order.OrderRef}: {order.Status} {order.HintCode}\n");
                }
            });
        }

        private static void Expire(Order order)
        {
            if (order.Status == "pending" && DateTime.UtcNow - order.Started > Timeout)
                (order.Status, order.HintCode) = ("failed", "expiredTransaction");
        }

        private static JsonObject CollectBody(Order order)
        {
            var body = new JsonObject { ["orderRef"] = order.OrderRef, ["status"] = order.Status };
            if (order.HintCode != null) body["hintCode"] = order.HintCode;
            if (order.HintCode == "outstandingTransaction")
            {
                string seconds = ((int)(DateTime.UtcNow - order.Started).TotalSeconds).ToString();
                string code = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(order.QrStartSecret), Encoding.UTF8.GetBytes(seconds)));
                body["qrCode"] = $"bankid.{order.QrStartToken}.{seconds}.{code}";
            }
            if (order.Token != null) body["token"] = JsonSerializer.SerializeToNode(order.Token);
            return body;
        }
    }
}
