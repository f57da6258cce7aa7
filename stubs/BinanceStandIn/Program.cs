// Stand-in for a Binance host, run by itself:
//   dotnet run --project stubs/BinanceStandIn -- 5050 [binance.json]
// then set the Binance connection's Server option (ServerName) to the REST address printed below;
// its streams go to the same host with ws and /ws (the streams address printed). It holds the
// symbols and the trades (by symbol) of the file given (see binance.example.json); without one it
// holds no symbols and no trades.
using System.Text.Json;
using BinanceStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await BinanceStandInServer.StartAsync(port);
if (args.Length > 1)
{
    var data = JsonSerializer.Deserialize<BinanceStandInData>(File.ReadAllText(args[1]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    foreach (var symbol in data.Symbols ?? [])
    {
        server.AddSymbol(symbol.Symbol, symbol.BaseAsset, symbol.QuoteAsset, symbol.TickSize, symbol.MinQty, symbol.MinNotional);
    }

    foreach (var (symbol, trades) in data.Trades ?? [])
    {
        server.AddTrades(symbol, trades);
    }
}

Console.WriteLine($"Binance stand-in listening on {server.BaseAddress}");
Console.WriteLine($"  REST:    {server.RestAddress}");
Console.WriteLine($"  streams: {server.StreamAddress}");
await server.WaitForShutdownAsync();

/// <summary>The data file the stand-in is started with.</summary>
internal sealed record BinanceStandInData(BinanceStandInSymbol[]? Symbols, Dictionary<string, BinanceStandInTrade[]>? Trades);

internal sealed record BinanceStandInSymbol(string Symbol, string BaseAsset, string QuoteAsset, decimal TickSize = 0.01m, decimal MinQty = 0.001m, decimal MinNotional = 5m);
