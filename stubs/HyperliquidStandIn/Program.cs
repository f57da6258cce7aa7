// Stand-in for Hyperliquid's API server, socket, L4 book socket and archive bucket, run by itself:
//   dotnet run --project stubs/HyperliquidStandIn -- 5060 [COIN:sizeDecimals:maxLeverage:markPrice ...]
// each COIN listing a perpetual. Then set the Hyperliquid connection's API Address option to the
// address printed below (PremiumWebSocketUrl to its /l4 socket, and
// HyperliquidArchiveCandleBuilder.ArchiveBaseUrl to it for the archive).
using System.Globalization;
using HyperliquidStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await HyperliquidStandInServer.StartAsync(port);
foreach (var perp in args.Skip(1).Select(x => x.Split(':')).Where(x => x.Length == 4))
{
    server.AddPerp(perp[0], int.Parse(perp[1], CultureInfo.InvariantCulture), int.Parse(perp[2], CultureInfo.InvariantCulture), decimal.Parse(perp[3], CultureInfo.InvariantCulture));
}

Console.WriteLine($"Hyperliquid stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();
