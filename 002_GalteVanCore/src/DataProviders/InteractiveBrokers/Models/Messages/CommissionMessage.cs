/*
 * Wraps an IBApi CommissionReport in a class visible only inside this assembly; the report can be
 * replaced after construction.
 */
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class CommissionMessage
    {
        public CommissionMessage(CommissionReport commissionReport)
        {
            CommissionReport = commissionReport;
        }
        public CommissionReport CommissionReport { get; set; }
    }
}
