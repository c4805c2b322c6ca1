using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PTM2.Backends.PtmApi;
using PTM2.Models;

namespace PTM2.Services.BankID
{
    /// <summary>
    /// One BankID sign-in order. It talks to the server only through
    /// PtmApi.ExternalAuthentication("bankid", action, orderRef), each a POST without a body:
    /// <list type="bullet">
    /// <item>auth: 200 {"orderRef": "...", "autoStartToken": "..."} starts a new order.</item>
    /// <item>collect/{orderRef}: 200 {"status": "pending"|"complete"|"failed", "hintCode": "...",
    /// "qrCode": "...", "token": {"access_token", "refresh_token", "expires_in"}}; hintCode as in
    /// HintCode, qrCode is the current QR code content, token is present once complete.</item>
    /// <item>cancel/{orderRef}: cancels the order.</item>
    /// </list>
    /// Any other status is an error, with a body {"errorCode": "..."} using BankID's error codes
    /// (alreadyInProgress, requestTimeout, maintenance, internalError, ...).
    /// </summary>
    public class BankIdAuthRequest
    {
        private const string AuthenticationType = "bankid";

        private readonly PtmApi _api;
        private string? _orderRef;

        internal BankIdAuthRequest(PtmApi api, bool useOtherDevice)
        {
            _api = api;
            UseOtherDevice = useOtherDevice;
        }

        /// <summary>
        /// True when the order is signed on another device through the QR code, false when the
        /// BankID app on this device is started with AutoStartToken.
        /// </summary>
        public bool UseOtherDevice { get; }

        public OrderStatus Status { get; private set; } = OrderStatus.Pending;
        public HintCode? Hint { get; private set; }

        /// <summary>
        /// BankID error code of the last failed call, if the server sent one.
        /// </summary>
        public string? ErrorCode { get; private set; }

        public string AutoStartToken { get; private set; } = "";

        /// <summary>
        /// Set when the order completed with a token.
        /// </summary>
        public BankIdResult? Result { get; private set; }

        /// <summary>
        /// Starts the order at the server.
        /// </summary>
        /// <returns>false, with Status Failed, when the order could not be started</returns>
        public async Task<bool> Begin()
        {
            var order = await Send("auth");
            if (order?.OrderRef == null)
            {
                Status = OrderStatus.Failed;
                return false;
            }
            _orderRef = order.OrderRef;
            AutoStartToken = order.AutoStartToken ?? "";
            return true;
        }

        /// <summary>
        /// Asks the server for the order's state. A finished order moves Status to Complete or
        /// Failed; a completed order without a token counts as failed.
        /// </summary>
        public async Task<(OrderStatus, HintCode?, string? qrCode)> Collect()
        {
            var order = await Send("collect");
            // Cancel may have ended the order while this call was in flight; its state stays.
            if (order != null && Status == OrderStatus.Pending)
            {
                Hint = ParseHint(order.HintCode);
                Result = order.Token == null ? null : new BankIdResult(order.Token);
                Status = order.Status == OrderStatus.Complete && Result == null ? OrderStatus.Failed : order.Status;
            }
            return (Status, Hint, order?.QrCode);
        }

        /// <summary>
        /// Ends the order as cancelled by the user, then tells the server.
        /// </summary>
        public async Task Cancel()
        {
            Status = OrderStatus.Failed;
            Hint = HintCode.Failed_UserCancel;
            await _api.ExternalAuthentication(AuthenticationType, "cancel", _orderRef);
        }

        /// <returns>the reply, or null with Status Failed on a network, HTTP or JSON error</returns>
        private async Task<OrderResponse?> Send(string action)
        {
            var response = await _api.ExternalAuthentication(AuthenticationType, action, _orderRef);
            OrderResponse? order = null;
            try
            {
                if (response != null)
                    order = JsonConvert.DeserializeObject<OrderResponse>(await response.Content.ReadAsStringAsync());
            }
            catch (JsonException)
            {
            }

            if (response?.IsSuccessStatusCode == true && order != null)
                return order;

            Status = OrderStatus.Failed;
            ErrorCode = order?.ErrorCode;
            return null;
        }

        /// <returns>null for a hint code HintCode does not list</returns>
        private static HintCode? ParseHint(JToken? hintCode)
        {
            try
            {
                return hintCode?.ToObject<HintCode>(JsonSerializer.CreateDefault());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private class OrderResponse
        {
            [JsonProperty("orderRef")]
            public string? OrderRef { get; set; }

            [JsonProperty("autoStartToken")]
            public string? AutoStartToken { get; set; }

            [JsonProperty("status")]
            public OrderStatus Status { get; set; }

            [JsonProperty("hintCode")]
            public JToken? HintCode { get; set; }

            [JsonProperty("qrCode")]
            public string? QrCode { get; set; }

            [JsonProperty("token")]
            public TokenResponse? Token { get; set; }

            [JsonProperty("errorCode")]
            public string? ErrorCode { get; set; }
        }
    }
}
