// Stand-in for the GalteVan platform API server, run by itself:
//   dotnet run --project stubs/PlatformApiStandIn -- 5050 [login password [strategies.json]]
// then set the ApiServerUrl option to the address printed below (and ApiUserName / ApiPassword
// to the login and password given here). It holds the strategies of the file given (see
// strategies.example.json: each a symbol, a time frame and the text of each of its periods).
using System.Text.Json;
using PlatformApiStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await PlatformApiStandInServer.StartAsync(port);
if (args.Length > 2)
{
    server.AddUser(args[1], args[2]);
}

if (args.Length > 3)
{
    foreach (var strategy in JsonSerializer.Deserialize<PlatformApiStandInStrategy[]>(File.ReadAllText(args[3]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!)
    {
        server.AddStrategy(strategy.Symbol, strategy.TimeFrame, strategy.Periods ?? []);
    }
}

Console.WriteLine($"Platform API stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();

/// <summary>One strategy of the data file the stand-in is started with.</summary>
internal sealed record PlatformApiStandInStrategy(string? Symbol, string? TimeFrame, string[]? Periods);
