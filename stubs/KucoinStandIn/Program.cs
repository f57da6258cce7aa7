// Stand-in for KuCoin's spot, futures, WebSocket and historical-data hosts, run by itself:
//   dotnet run --project stubs/KucoinStandIn -- 5050 [kucoin.json]
// then set the KuCoin connection's ServerName option (and KucoinClient.ArchiveBaseUrl for the
// archive) to the address printed below. It holds what the file given lists (see
// kucoin.example.json): spot symbols and futures contracts, trades (its candles and tickers are
// made from them), the API key it accepts and the balances of its spot and futures accounts; without one it holds no instruments, trades or orders.
using System.Text.Json;
using KucoinStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await KucoinStandInServer.StartAsync(port);
if (args.Length > 1)
{
    var data = JsonSerializer.Deserialize<KucoinStandInData>(File.ReadAllText(args[1]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    foreach (var symbol in data.SpotSymbols ?? [])
    {
        server.AddSpotSymbol(symbol);
    }

    foreach (var contract in data.FuturesContracts ?? [])
    {
        server.AddFuturesContract(contract);
    }

    foreach (var trade in data.Trades ?? [])
    {
        server.AddTrade(trade.Symbol, trade.Price, trade.Size, trade.Side, trade.TimeUtc);
    }

    if (data.ApiKey != null)
    {
        server.SetApiKey(data.ApiKey.Key, data.ApiKey.Secret, data.ApiKey.Passphrase);
    }

    foreach (var (currency, balance) in data.SpotBalances ?? [])
    {
        server.SetSpotBalance(currency, balance);
    }

    foreach (var (currency, balance) in data.FuturesBalances ?? [])
    {
        server.SetFuturesBalance(currency, balance);
    }
}

Console.WriteLine($"KuCoin stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();

/// <summary>The data file the stand-in is started with.</summary>
internal sealed record KucoinStandInData(
    KucoinSpotSymbol[]? SpotSymbols,
    KucoinFuturesContract[]? FuturesContracts,
    KucoinStandInTrade[]? Trades,
    KucoinStandInApiKey? ApiKey,
    Dictionary<string, decimal>? SpotBalances,
    Dictionary<string, decimal>? FuturesBalances);

internal sealed record KucoinStandInTrade(string Symbol, decimal Price, decimal Size, string Side, DateTime TimeUtc);

internal sealed record KucoinStandInApiKey(string Key, string Secret, string Passphrase);
