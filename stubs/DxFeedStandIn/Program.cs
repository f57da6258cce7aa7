// Stand-in for dxFeed's token, instrument-profile and candle-data services, run by itself:
//   dotnet run --project stubs/DxFeedStandIn -- 5050 [login password]
// then point DxFeedEndpoints.TokenBaseUrl, InstrumentsBaseUrl and HistoricalDataBaseUrl at the
// addresses printed below (and give the DxFeed connection the login and password given here). It
// starts with no instruments and no candles (AddInstrument / AddCandles give it some).
using DxFeedStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await DxFeedStandInServer.StartAsync(port);
if (args.Length > 2)
{
    server.AddUser(args[1], args[2]);
}

Console.WriteLine($"dxFeed stand-in listening on {server.BaseAddress}");
Console.WriteLine($"  token:       {server.TokenAddress}");
Console.WriteLine($"  instruments: {server.InstrumentsAddress}");
Console.WriteLine($"  candle data: {server.CandleDataAddress}");
await server.WaitForShutdownAsync();
