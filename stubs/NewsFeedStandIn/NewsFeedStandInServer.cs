// Stand-in for the FairEconomy weekly calendar feed (ff_calendar_thisweek.xml) that
// EconomicNewsCalendarService downloads. Written from what the service reads: it keeps the events
// it is given and serves those of the current week (Sunday to Saturday, UTC) as the feed's
// <weeklyevents> XML; when asked, it answers the next requests with 429 Too Many Requests.
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NewsFeedStandIn;

/// <summary>One calendar event; a tentative event is served with "Tentative" as its time.</summary>
public sealed record NewsFeedEvent(
    string Title,
    string Country,
    string Impact,
    DateTime TimeUtc,
    string Forecast = "",
    string Previous = "",
    bool Tentative = false);

public sealed class NewsFeedStandInServer : IAsyncDisposable
{
    public const string FeedPath = "/ff_calendar_thisweek.xml";

    private readonly object _sync = new();
    private readonly List<NewsFeedEvent> _events = new();
    private int _rateLimitedRequests;
    private int _requestCount;
    private WebApplication _app = null!;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The address of the weekly feed on this server.</summary>
    public Uri FeedAddress => new(BaseAddress, FeedPath);

    /// <summary>Requests received on the feed path, answered or refused.</summary>
    public int RequestCount
    {
        get { lock (_sync) return _requestCount; }
    }

    public static async Task<NewsFeedStandInServer> StartAsync(int port = 0)
    {
        var server = new NewsFeedStandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        server._app = builder.Build();
        server._app.MapGet(FeedPath, server.Feed);
        await server._app.StartAsync();

        var address = server._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address);
        return server;
    }

    public void AddEvent(NewsFeedEvent newsEvent)
    {
        lock (_sync) _events.Add(newsEvent);
    }

    /// <summary>The next <paramref name="requests"/> feed requests are answered with 429.</summary>
    public void AnswerTooManyRequests(int requests = 1)
    {
        lock (_sync) _rateLimitedRequests = requests;
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private IResult Feed()
    {
        List<NewsFeedEvent> events;
        lock (_sync)
        {
            _requestCount++;
            if (_rateLimitedRequests > 0)
            {
                _rateLimitedRequests--;
                return Results.StatusCode(StatusCodes.Status429TooManyRequests);
            }

            var today = DateTime.UtcNow.Date;
            var weekStart = today.AddDays(-(int)today.DayOfWeek);
            events = _events
                .Where(e => e.TimeUtc >= weekStart && e.TimeUtc < weekStart.AddDays(7))
                .OrderBy(e => e.TimeUtc)
                .ToList();
        }

        var document = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("weeklyevents", events.Select(ToElement)));
        return Results.Text(document.Declaration + "\n" + document.Root, "text/xml", Encoding.UTF8);
    }

    private static XElement ToElement(NewsFeedEvent e)
    {
        var culture = CultureInfo.InvariantCulture;
        var time = e.Tentative ? "Tentative" : e.TimeUtc.ToString("h:mmtt", culture).ToLowerInvariant();
        return new XElement("event",
            new XElement("title", e.Title),
            new XElement("country", e.Country),
            new XElement("date", new XCData(e.TimeUtc.ToString("MM-dd-yyyy", culture))),
            new XElement("time", new XCData(time)),
            new XElement("impact", new XCData(e.Impact)),
            new XElement("forecast", new XCData(e.Forecast)),
            new XElement("previous", new XCData(e.Previous)));
    }
}
