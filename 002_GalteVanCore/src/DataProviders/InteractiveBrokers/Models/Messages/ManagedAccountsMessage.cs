/*
 * Splits a comma-separated string into a list of account entries: "X,Y" gives two entries, ""
 * gives one empty entry, and null throws.
 */
using System.Collections.Generic;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class ManagedAccountsMessage
    {
        public ManagedAccountsMessage(string managedAccounts)
        {
            ManagedAccounts = new List<string>(managedAccounts.Split(','));
        }

        public List<string> ManagedAccounts { get; set; }
    }
}
