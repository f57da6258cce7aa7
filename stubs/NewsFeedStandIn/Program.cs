// Stand-in for the FairEconomy weekly news feed, run by itself:
//   dotnet run --project stubs/NewsFeedStandIn -- 5050
// then point EconomicNewsCalendarService.FeedUrl at the feed address printed below. It starts with
// no events (AddEvent gives it some).
using NewsFeedStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await NewsFeedStandInServer.StartAsync(port);

Console.WriteLine($"News feed stand-in listening on {server.FeedAddress}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
