using PTM2.Backends.PtmApi;
using PTM2.Services.BankID;

namespace PTM2.Services.Collections
{
    /// <summary>
    /// The server-side services: the PTM API and BankID sign-in through it.
    /// </summary>
    public class BackendServices(PtmApi ptmApi, BankIdService bankId)
    {
        public PtmApi PtmApi { get; } = ptmApi;
        public BankIdService BankId { get; } = bankId;
    }
}
