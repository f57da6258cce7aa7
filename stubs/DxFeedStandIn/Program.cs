// Stand-in for dxFeed's token, instrument-profile and candle-data services, run by itself:
//   dotnet run --project stubs/DxFeedStandIn -- 5050 [login password [dxfeed.json]]
// then set the DxFeed connection's Server option (ServerAddress) to the address it listens on,
// printed below (and give the connection the login and password given here). It
// holds the instrument profiles (type, symbol and profile columns) and the candles (by symbol) of
// the file given (see dxfeed.example.json); without one it holds no instruments and no candles.
using System.Text.Json;
using DxFeedStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await DxFeedStandInServer.StartAsync(port);
if (args.Length > 2)
{
    server.AddUser(args[1], args[2]);
}

if (args.Length > 3)
{
    var data = JsonSerializer.Deserialize<DxFeedStandInData>(File.ReadAllText(args[3]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    foreach (var instrument in data.Instruments ?? [])
    {
        server.AddInstrument(instrument.Type, instrument.Symbol, (instrument.Columns ?? []).Select(x => (x.Key, x.Value)).ToArray());
    }

    foreach (var (symbol, candles) in data.Candles ?? [])
    {
        server.AddCandles(symbol, candles);
    }
}

Console.WriteLine($"dxFeed stand-in listening on {server.BaseAddress}");
Console.WriteLine($"  token:       {server.TokenAddress}");
Console.WriteLine($"  instruments: {server.InstrumentsAddress}");
Console.WriteLine($"  candle data: {server.CandleDataAddress}");
await server.WaitForShutdownAsync();

/// <summary>The data file the stand-in is started with.</summary>
internal sealed record DxFeedStandInData(DxFeedStandInInstrument[]? Instruments, Dictionary<string, DxFeedStandInCandle[]>? Candles);

internal sealed record DxFeedStandInInstrument(string Type, string Symbol, Dictionary<string, string>? Columns);
