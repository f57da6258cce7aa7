// Stand-in for CQG's WebAPI server, run by itself:
//   dotnet run --project stubs/CQGStandIn -- 5050 [user password account [cqg.json]]
// then set the CQG connection's ServerName option to the address printed below (and give it the
// user name and password given here; CQGClient trades account 17650672). It starts with that one
// user, if given, and the contracts (CQG's contract metadata) and their last prices of the file
// given (see cqg.example.json); no orders or positions.
using System.Text.Json;
using CQGStandIn;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await CQGStandInServer.StartAsync(port);
if (args.Length > 3 && int.TryParse(args[3], out var account))
{
    server.AddUser(args[1], args[2], account);
}

if (args.Length > 4)
{
    var data = JsonSerializer.Deserialize<CQGStandInData>(File.ReadAllText(args[4]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    foreach (var contract in data.Contracts ?? [])
    {
        server.AddContract(contract);
    }

    foreach (var (contractId, price) in data.LastPrices ?? [])
    {
        server.SetLastPrice(contractId, price);
    }
}

Console.WriteLine($"CQG stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();

/// <summary>The data file the stand-in is started with.</summary>
internal sealed record CQGStandInData(ContractMetadata[]? Contracts, Dictionary<uint, double>? LastPrices);
