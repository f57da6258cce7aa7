// Stand-in for Hyperliquid's API server, socket, L4 book socket and archive bucket, run by itself:
//   dotnet run --project stubs/HyperliquidStandIn -- 5060 [COIN:sizeDecimals:maxLeverage:markPrice ...] [TOKEN/USDC:sizeDecimals:markPrice ...]
// each COIN listing a perpetual, each TOKEN/USDC a spot market. Then set the Hyperliquid connection's API Address option to the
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

foreach (var spot in args.Skip(1).Select(x => x.Split(':')).Where(x => x.Length == 3 && x[0].EndsWith("/USDC", StringComparison.Ordinal)))
{
    server.AddSpot(spot[0][..^"/USDC".Length], int.Parse(spot[1], CultureInfo.InvariantCulture), decimal.Parse(spot[2], CultureInfo.InvariantCulture));
}

Console.WriteLine($"Hyperliquid stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();
