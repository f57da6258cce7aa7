// Stand-in for the FairEconomy weekly news feed, run by itself:
//   dotnet run --project stubs/NewsFeedStandIn -- 5050 [events.json]
// then point EconomicNewsCalendarService.FeedUrl at the feed address printed below. It serves the
// events of the file given (a JSON array of events: title, country, impact, timeUtc and optionally
// forecast, previous, tentative) that fall in the current week; without one it holds none.
using System.Text.Json;
using NewsFeedStandIn;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0;
await using var server = await NewsFeedStandInServer.StartAsync(port);
if (args.Length > 1)
{
    foreach (var newsEvent in JsonSerializer.Deserialize<NewsFeedEvent[]>(File.ReadAllText(args[1]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!)
    {
        server.AddEvent(newsEvent);
    }
}

Console.WriteLine($"News feed stand-in listening on {server.FeedAddress}");
await server.WaitForShutdownAsync();
