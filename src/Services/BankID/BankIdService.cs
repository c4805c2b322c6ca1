using PTM2.Backends.PtmApi;

namespace PTM2.Services.BankID
{
    /// <summary>
    /// Creates BankID sign-in orders that run through the PTM API, and reads their result.
    /// </summary>
    public class BankIdService(PtmApi ptmApi)
    {
        /// <summary>
        /// The order is started at the server by BankIdAuthRequest.Begin.
        /// </summary>
        public Task<BankIdAuthRequest?> CreateAuthRequest(bool useOtherDevice)
        {
            return Task.FromResult<BankIdAuthRequest?>(new BankIdAuthRequest(ptmApi, useOtherDevice));
        }

        /// <returns>the result of a completed order, or null with the localization key of the
        /// reason</returns>
        public Task<(BankIdResult?, string? errorKey)> GetAuthResult(BankIdAuthRequest request)
        {
            var result = request.Status == OrderStatus.Complete ? request.Result : null;
            return Task.FromResult((result, result == null ? BankIdMessages.GetMessageCodeKey(request) : null));
        }
    }
}
