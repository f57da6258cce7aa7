// Stand-in for a Binance host, run by itself:
//   dotnet run --project stubs/BinanceStandIn -- 5050
// then point BinanceEndpoints' REST address of the chosen Binance (SpotBaseUrl, SpotTestnetBaseUrl,
// SpotUSBaseUrl, FuturesBaseUrl, FuturesTestnetBaseUrl) and its stream address (SpotStreamUrl, ...)
// at the two addresses printed below. It starts with no symbols and no trades (AddSymbol /
// AddTrades give it some).
using BinanceStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await BinanceStandInServer.StartAsync(port);
Console.WriteLine($"Binance stand-in listening on {server.BaseAddress}");
Console.WriteLine($"  REST:    {server.RestAddress}");
Console.WriteLine($"  streams: {server.StreamAddress}");
await server.WaitForShutdownAsync();
