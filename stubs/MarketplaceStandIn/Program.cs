// Stand-in for the GalteVan marketplace platform, run by itself:
//   dotnet run --project stubs/MarketplaceStandIn -- 5050 [user [risk-profile.json]]
// The sign-in page signs the browser in as the user given; with a risk profile file it also lists
// one agent ("demo") that the user may follow and publish. Then set the ApiServerUrl option (the
// platform address the marketplace client uses) to the address printed below.
using MarketplaceStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await MarketplaceStandInServer.StartAsync(port);
if (args.Length > 1)
{
    server.SignInBrowserAs(args[1]);
    if (args.Length > 2)
    {
        var listing = server.AddListing("demo", "Demo agent", "1.0.0", File.ReadAllText(args[2]));
        server.AddEntitlement(args[1], listing, canFollow: true, canPublish: true);
        Console.WriteLine($"Listing {listing} (demo) entitled to {args[1]}");
    }
}

Console.WriteLine($"Marketplace stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();
