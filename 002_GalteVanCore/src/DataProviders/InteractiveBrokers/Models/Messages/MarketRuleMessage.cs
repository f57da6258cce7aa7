/*
 * Read-only carrier that pairs a market rule id with the IBApi PriceIncrement array received for
 * it, and stores the array as passed.
 */
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class MarketRuleMessage
    {
        public MarketRuleMessage(int marketRuleId, PriceIncrement[] priceIncrements)
        {
            MarketruleId = marketRuleId;
            PriceIncrements = priceIncrements;
        }

        public int MarketruleId { get; private set; }

        public PriceIncrement[] PriceIncrements
        {
            get;
            private set;
        }
    }
}
