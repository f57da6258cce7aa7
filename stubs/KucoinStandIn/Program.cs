// Stand-in for KuCoin's spot, futures, WebSocket and historical-data hosts, run by itself:
//   dotnet run --project stubs/KucoinStandIn -- 5050
// then set the KuCoin connection's ServerName option (and KucoinArchiveDataBuilder.ArchiveBaseUrl
// for the archive) to the address printed below. It starts with no instruments, trades or orders.
using KucoinStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await KucoinStandInServer.StartAsync(port);

Console.WriteLine($"KuCoin stand-in listening on {server.BaseAddress}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
