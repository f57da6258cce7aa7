// Stand-in for CQG's WebAPI server, run by itself:
//   dotnet run --project stubs/CQGStandIn -- 5050 [user password account]
// then set the CQG connection's ServerName option to the address printed below (and give it the
// user name and password given here; CQGClient trades account 17650672). It starts with that one
// user, if given, and no contracts, orders or positions.
using CQGStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await CQGStandInServer.StartAsync(port);
if (args.Length > 3 && int.TryParse(args[3], out var account))
{
    server.AddUser(args[1], args[2], account);
}

Console.WriteLine($"CQG stand-in listening on {server.BaseAddress}");
await server.WaitForShutdownAsync();
