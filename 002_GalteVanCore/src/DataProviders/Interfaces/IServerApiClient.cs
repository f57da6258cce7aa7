/*
 * Declares the client for a strategy server: it tests the connection, obtains a token, lists
 * strategies and their info, posts optimizer tests and periods, adds or changes trades under a
 * test, and starts, sends or stops a strategy. Most calls report success through Task<bool>.
 */
using GalteVan.Core.DataProviders.ServerApi.Models;
using GalteVan.Model.Model.ServerApi;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Strategy = GalteVan.Model.Model.ServerApi.Strategy;

namespace GalteVan.Core.DataProviders.Interfaces;

public interface IServerApiClient
{
    TimeSpan TimestampOffset { get; set; }
    string ServerName { get; set; }
    string Message { get; set; }
    Task<IResponse> TestConnection(IRequest request);
    Task<bool> GetToken();
    Task<bool> GetToken(string userName, string password);
    /// <summary>
    /// Both filters default to empty strings, so callers may omit either.
    /// </summary>
    Task<IEnumerable<Strategy>> GetStrategies(string symbol = "", string timeFrame = "");
    Task<StrategyInfo> GetStrategyInfo(int strategyId, int periodNumber);
    Task<bool> PostTest(string test, string strategy, List<OptimizerPeriod> periods);
    Task<bool> PostPeriod(int strategyId, string periodInfo, OptimizerPeriod period);
    /// <summary>
    /// AddTrade and ChangeTrade take the same arguments; both identify the run by its test guid
    /// passed as a string.
    /// </summary>
    Task<bool> AddTrade(string testGuid, string accountType, Market.Trade trade, int periodNumber);
    Task<bool> ChangeTrade(string testGuid, string accountType, Market.Trade trade, int periodNumber);
    Task<bool> StartStrategy(string testGuid);
    Task<bool> SendStrategy(string testGuid, string warning);
    Task<bool> StopStrategy(string testGuid);

    void Disconnect();
}
