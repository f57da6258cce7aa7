// Stand-in for the GalteVan platform API server, run by itself:
//   dotnet run --project stubs/PlatformApiStandIn -- 5050 [login password]
// then set the ApiServerUrl option to the address printed below (and ApiUserName / ApiPassword
// to the login and password given here).
using PlatformApiStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await PlatformApiStandInServer.StartAsync(port);
if (args.Length > 2)
{
    server.AddUser(args[1], args[2]);
}

Console.WriteLine($"Platform API stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();
