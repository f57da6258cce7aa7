/*
 * Declares the marketplace agent and publisher enums, each serialized to JSON by member name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteVan.Core.Marketplace.Contracts
{
    /// <summary>
    /// Names rather than numbers are written, so renaming a member changes the JSON output while
    /// reordering members does not.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MarketplaceAgentSourceType
    {
        AutomatedStrategy,
        ManualTrader
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MarketplaceAgentOrderEventType
    {
        Submit,
        Change,
        Cancel,
        Fill,
        Snapshot,
        PartialFill,
        Reject,
        Expire
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MarketplaceAgentOrderSide
    {
        Buy,
        Sell,
        SellShort,
        BuyToCover
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MarketplaceAgentOrderType
    {
        Market,
        Limit,
        StopMarket,
        StopLimit
    }

    /// <summary>
    /// Starting is the first member and so the default value of this enum.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MarketplacePublisherRunState
    {
        Starting,
        Running,
        EntryBlocked,
        Stopping,
        Stopped,
        Error
    }
}
