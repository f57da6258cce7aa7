/*
 * Declares the provider client as a partial class bound to its three data-provider interfaces, and
 * defines small immutable records that carry values between its parts. One record carries
 * reference-data request keys, two describe contract resolution results, one is a candidate
 * contract and one describes a connection. Most of them take every value through the constructor
 * and expose get-only properties. The health snapshot uses init-only properties, so it is filled
 * in one object initializer. None of these types validate, trim or copy what they are given, so
 * null or empty strings pass through unchanged.
 */
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Chart.Interfaces;
using com.omnesys.rapi;
using System;
using System.Collections.Concurrent;
using System.Windows;
using Xceed.Wpf.Toolkit;
using GalteVan.Core.Services;
using GalteVan.Core.DataProviders.Rithmic;
namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
    }
}
namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// Pairs an exchange with a symbol so both travel as one object; both are fixed at construction
    /// and cannot change afterwards.
    /// </summary>
    internal sealed class RefDataRequestContext
    {
        public RefDataRequestContext(string exchange, string symbol)
        {
            Exchange = exchange;
            Symbol = symbol;
        }

        public string Exchange { get; }

        public string Symbol { get; }
    }
}
namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// Links an alias exchange and symbol to the exchange and ticker actually traded, and stamps
    /// when that link was made.
    /// </summary>
    internal sealed class RithmicContinuousContractResolution
    {
        public RithmicContinuousContractResolution(
            string aliasExchange,
            string aliasSymbol,
            string tradingExchange,
            string tradingTicker,
            DateTime resolvedUtc)
        {
            AliasExchange = aliasExchange;
            AliasSymbol = aliasSymbol;
            TradingExchange = tradingExchange;
            TradingTicker = tradingTicker;
            ResolvedUtc = resolvedUtc;
        }

        public string AliasExchange { get; }

        public string AliasSymbol { get; }

        public string TradingExchange { get; }

        public string TradingTicker { get; }

        /// <summary>
        /// Stored exactly as passed; the constructor does not check or convert the DateTime Kind,
        /// so callers must supply a UTC value themselves.
        /// </summary>
        public DateTime ResolvedUtc { get; }
    }
}
namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// Has the same four fields as the candidate type below, but the two are distinct types, so one
    /// cannot be passed where the other is expected without building a new object.
    /// </summary>
    internal sealed class RithmicHistoricalContractResolution
    {
        public RithmicHistoricalContractResolution(
            string exchange,
            string symbol,
            string productCode,
            string expiration)
        {
            Exchange = exchange;
            Symbol = symbol;
            ProductCode = productCode;
            Expiration = expiration;
        }

        public string Exchange { get; }

        public string Symbol { get; }

        public string ProductCode { get; }

        /// <summary>
        /// Kept as a raw string; nothing here parses or orders it, so any comparison of expirations
        /// happens outside this type.
        /// </summary>
        public string Expiration { get; }
    }
}
namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// One possible contract match, with the same exchange, symbol, product code and expiration
    /// fields as the resolution type.
    /// </summary>
    internal sealed class RithmicHistoricalContractCandidate
    {
        public RithmicHistoricalContractCandidate(
            string exchange,
            string symbol,
            string productCode,
            string expiration)
        {
            Exchange = exchange;
            Symbol = symbol;
            ProductCode = productCode;
            Expiration = expiration;
        }

        public string Exchange { get; }

        public string Symbol { get; }

        public string ProductCode { get; }

        public string Expiration { get; }
    }
}
namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// Init-only properties mean any value left out of the initializer keeps its default: false, 0,
    /// DateTime.MinValue, null or TimeSpan.Zero.
    /// </summary>
    internal sealed class RithmicMarketDataHealthSnapshot
    {
        public bool IsConnected { get; init; }

        public int ActiveSubscriptionCount { get; init; }

        /// <summary>
        /// Held separately from ActiveSubscriptionCount; nothing in this type keeps the two counts
        /// equal or compares them.
        /// </summary>
        public int ObservedActiveSubscriptionCount { get; init; }

        public DateTime ConnectedUtc { get; init; }

        public DateTime LastAnyMarketDataUtc { get; init; }

        public string LastMarketDataSource { get; init; }

        public string StaleInstrumentKey { get; init; }

        public TimeSpan StaleDuration { get; init; }

        /// <summary>
        /// Set directly rather than derived from StaleDuration, so the flag and the duration agree
        /// only if the code that builds the snapshot makes them agree.
        /// </summary>
        public bool IsStale { get; init; }

        public bool IsRecoveryInCooldown { get; init; }

        public bool IsRecoveryInProgress { get; init; }
    }
}
namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// Takes fifteen string arguments by position, and all share one type. Passing two of them in
    /// the wrong order still compiles and silently stores the values under the wrong properties.
    /// </summary>
    internal sealed class RithmicConnectionProfile
    {
        public RithmicConnectionProfile(
            string systemName,
            string gatewayName,
            string fileVersion,
            string admConnectPoint,
            string domainServerAddress,
            string domainName,
            string licenseServerAddress,
            string localBrokerAddress,
            string loggerAddress,
            string repositoryConnectPoint,
            string marketDataConnectPoint,
            string aggregatedMarketDataConnectPoint,
            string historyConnectPoint,
            string tradingSystemConnectPoint,
            string pnlConnectPoint)
        {
            SystemName = systemName;
            GatewayName = gatewayName;
            FileVersion = fileVersion;
            AdmConnectPoint = admConnectPoint;
            DomainServerAddress = domainServerAddress;
            DomainName = domainName;
            LicenseServerAddress = licenseServerAddress;
            LocalBrokerAddress = localBrokerAddress;
            LoggerAddress = loggerAddress;
            RepositoryConnectPoint = repositoryConnectPoint;
            MarketDataConnectPoint = marketDataConnectPoint;
            AggregatedMarketDataConnectPoint = aggregatedMarketDataConnectPoint;
            HistoryConnectPoint = historyConnectPoint;
            TradingSystemConnectPoint = tradingSystemConnectPoint;
            PnlConnectPoint = pnlConnectPoint;
        }

        public string SystemName { get; }

        public string GatewayName { get; }

        public string FileVersion { get; }

        public string AdmConnectPoint { get; }

        public string DomainServerAddress { get; }

        public string DomainName { get; }

        public string LicenseServerAddress { get; }

        public string LocalBrokerAddress { get; }

        public string LoggerAddress { get; }

        public string RepositoryConnectPoint { get; }

        public string MarketDataConnectPoint { get; }

        public string AggregatedMarketDataConnectPoint { get; }

        public string HistoryConnectPoint { get; }

        public string TradingSystemConnectPoint { get; }

        /// <summary>
        /// Like every other property here, this returns exactly the string given to the
        /// constructor, including null.
        /// </summary>
        public string PnlConnectPoint { get; }
    }
}
