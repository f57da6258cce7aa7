/*
 * Wraps a single account string, set by the constructor and still writable through its public
 * setter.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class AccountDownloadEndMessage
    {
        public AccountDownloadEndMessage(string account)
        {
            Account = account;
        }

        public string Account { get; set; }
    }
}
