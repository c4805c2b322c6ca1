/*
 * Declares four empty message types that carry no data, so only their type tells them apart.
 */
using PTM2.Models;

namespace PTM2.Messages
{
    public class AccountResetMessage { }
    public class LanguageChangedMessage { }
    public class ProgramsDownloadedMessage { }
    public class RefreshContentMessage { }
}
