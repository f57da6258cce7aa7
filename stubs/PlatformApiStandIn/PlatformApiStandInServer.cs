// Stand-in for the GalteVan platform API server (the server ServerClient / ServerEndpoints talk
// to). Written from what the client sends and reads; it keeps users, issued tokens, strategies
// with their periods, trades and strategy runs in memory and answers from that state.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PlatformApiStandIn;

/// <summary>
/// Runs an in-process HTTP server on loopback, where port 0 lets the system pick a free port that
/// is then read back into BaseAddress; AddUser and AddStrategy seed its state and TradesOf and
/// RunOf read it back. A caller must first post a login and password to the token route, and every
/// other route accepts only a Bearer token issued there. One lock guards all state, so test code
/// and request handlers can interleave. Most refusals come back as HTTP 200 with status "Error" and
/// a reason, while strategyInfo and authorization failures use a real HTTP status with a code and
/// msg body.
/// </summary>
public sealed class PlatformApiStandInServer : IAsyncDisposable
{
    /// <summary>A trade as the server received it on addTrade / changeTrade.</summary>
    public sealed record StoredTrade(string? AccountType, int PeriodNumber, JsonObject Trade);

    /// <summary>A strategy run started with startStrategy, kept after it is stopped.</summary>
    public sealed record StrategyRun(bool Running, int Heartbeats, string? LastWarning);

    private sealed class StoredStrategy
    {
        public int Id;
        public string? Symbol;
        public string? TimeFrame;
        public string? Test;
        public readonly List<(string? PeriodInfo, string? Strategy)> Periods = new();
    }

    private readonly object _sync = new();
    private readonly Dictionary<string, string> _users = new();
    private readonly Dictionary<string, string> _tokens = new();
    private readonly List<StoredStrategy> _strategies = new();
    private readonly Dictionary<string, List<StoredTrade>> _trades = new();
    private readonly Dictionary<string, StrategyRun> _runs = new();
    private WebApplication _app = null!;

    public Uri BaseAddress { get; private set; } = null!;

    public static async Task<PlatformApiStandInServer> StartAsync(int port = 0)
    {
        var server = new PlatformApiStandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        server._app = builder.Build();
        server.Map(server._app);
        await server._app.StartAsync();

        var address = server._app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        server.BaseAddress = new Uri(address);
        return server;
    }

    public void AddUser(string login, string password)
    {
        lock (_sync) _users[login] = password;
    }

    /// <summary>Adds a strategy with one period per strategy text given; returns its id.</summary>
    public int AddStrategy(string? symbol, string? timeFrame, params string[] periodStrategies)
    {
        lock (_sync)
        {
            var strategy = NewStrategy();
            strategy.Symbol = symbol;
            strategy.TimeFrame = timeFrame;
            foreach (var text in periodStrategies)
            {
                strategy.Periods.Add((null, text));
            }

            return strategy.Id;
        }
    }

    public IReadOnlyList<StoredTrade> TradesOf(string testGuid)
    {
        lock (_sync) return _trades.TryGetValue(testGuid, out var list) ? list.ToList() : [];
    }

    public StrategyRun? RunOf(string testGuid)
    {
        lock (_sync) return _runs.GetValueOrDefault(testGuid);
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private StoredStrategy NewStrategy()
    {
        var strategy = new StoredStrategy { Id = _strategies.Count == 0 ? 1 : _strategies.Max(s => s.Id) + 1 };
        _strategies.Add(strategy);
        return strategy;
    }

    private void Map(WebApplication app)
    {
        app.MapPost("/api/v1/token", async (HttpRequest request) =>
        {
            var body = await ReadBody(request);
            var login = (string?)body?["login"];
            var password = (string?)body?["password"];
            lock (_sync)
            {
                if (login == null || !_users.TryGetValue(login, out var known) || known != password)
                {
                    return Post("Error", "Invalid login or password");
                }

                var token = Guid.NewGuid().ToString("N");
                _tokens[token] = login;
                return Results.Json(new { status = "OK", token });
            }
        });

        app.MapGet("/api/v1/strategies", (HttpRequest request) =>
        {
            if (!Authorized(request)) return Unauthorized();
            var symbol = (string?)request.Query["symbol"];
            var timeFrame = (string?)request.Query["timeFrame"];
            lock (_sync)
            {
                var strategies = _strategies
                    .Where(s => string.IsNullOrEmpty(symbol) || string.Equals(s.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                    .Where(s => string.IsNullOrEmpty(timeFrame) || string.Equals(s.TimeFrame, timeFrame, StringComparison.OrdinalIgnoreCase))
                    .Select(s => new { id = s.Id, symbol = s.Symbol, timeFrame = s.TimeFrame })
                    .ToList();
                return Results.Json(new { strategies });
            }
        });

        app.MapGet("/api/v1/strategyInfo", (HttpRequest request) =>
        {
            if (!Authorized(request)) return Unauthorized();
            if (!int.TryParse(request.Query["strategyId"], out var strategyId))
            {
                return Error(HttpStatusCode.BadRequest, "strategyId is required");
            }

            int.TryParse(request.Query["periodNumber"], out var periodNumber);
            lock (_sync)
            {
                var strategy = _strategies.FirstOrDefault(s => s.Id == strategyId);
                if (strategy == null)
                {
                    return Error(HttpStatusCode.NotFound, $"Strategy {strategyId} not found");
                }

                if (periodNumber < 1 || periodNumber > strategy.Periods.Count)
                {
                    return Error(HttpStatusCode.NotFound, $"Strategy {strategyId} has no period {periodNumber}");
                }

                return Results.Json(new { strategyId, periodNumber, strategy = strategy.Periods[periodNumber - 1].Strategy });
            }
        });

        app.MapPost("/api/v1/optimizerTest", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return Unauthorized();
            var body = await ReadBody(request);
            var strategyText = (string?)body?["strategy"];
            if (string.IsNullOrEmpty(strategyText)) return Post("Error", "strategy is required");
            if (body!["periods"] is not JsonArray periods || periods.Count == 0) return Post("Error", "periods are required");
            lock (_sync)
            {
                var strategy = NewStrategy();
                strategy.Test = (string?)body["test"];
                foreach (var period in periods)
                {
                    strategy.Periods.Add((null, (string?)period?["strategy"] ?? strategyText));
                }

                return Post("OK");
            }
        });

        app.MapPost("/api/v1/optimizerPeriod", async (HttpRequest request) =>
        {
            if (!Authorized(request)) return Unauthorized();
            var body = await ReadBody(request);
            var strategyId = (int?)body?["strategyId"] ?? 0;
            if (body?["period"] is not JsonObject period) return Post("Error", "period is required");
            lock (_sync)
            {
                var strategy = _strategies.FirstOrDefault(s => s.Id == strategyId);
                if (strategy == null) return Post("Error", $"Strategy {strategyId} not found");
                strategy.Periods.Add(((string?)body["periodInfo"], (string?)period["strategy"]));
                return Post("OK");
            }
        });

        app.MapPost("/api/v1/addTrade", (HttpRequest request) => Trade(request, change: false));
        app.MapPost("/api/v1/changeTrade", (HttpRequest request) => Trade(request, change: true));

        app.MapPost("/api/v1/startStrategy", (HttpRequest request) => Run(request, (guid, run, _) =>
            run is { Running: true } ? $"Strategy {guid} is already running" : Set(guid, new StrategyRun(true, 0, null))));
        app.MapPost("/api/v1/sendHeartbeatStrategy", (HttpRequest request) => Run(request, (guid, run, warning) =>
            run is not { Running: true } ? $"Strategy {guid} is not running" : Set(guid, run with { Heartbeats = run.Heartbeats + 1, LastWarning = warning })));
        app.MapPost("/api/v1/stopStrategy", (HttpRequest request) => Run(request, (guid, run, _) =>
            run is not { Running: true } ? $"Strategy {guid} is not running" : Set(guid, run with { Running = false })));
    }

    private async Task<IResult> Trade(HttpRequest request, bool change)
    {
        if (!Authorized(request)) return Unauthorized();
        var body = await ReadBody(request);
        var testGuid = (string?)body?["testGuid"];
        if (string.IsNullOrEmpty(testGuid)) return Post("Error", "testGuid is required");
        if (body!["trade"] is not JsonObject trade) return Post("Error", "trade is required");
        var stored = new StoredTrade((string?)body["accountType"], (int?)body["periodNumber"] ?? 0, (JsonObject)trade.DeepClone());
        lock (_sync)
        {
            if (!_trades.TryGetValue(testGuid, out var list)) _trades[testGuid] = list = new List<StoredTrade>();
            var index = list.FindIndex(t => TradeKey(t) == TradeKey(stored));
            if (change)
            {
                if (index < 0) return Post("Error", $"Trade {TradeKey(stored)} not found");
                list[index] = stored;
            }
            else
            {
                if (index >= 0) return Post("Error", $"Trade {TradeKey(stored)} already exists");
                list.Add(stored);
            }

            return Post("OK");
        }
    }

    // A trade is known by its id within its test, account type and period.
    private static string TradeKey(StoredTrade trade) =>
        $"{trade.Trade["Id"]?.ToJsonString()}/{trade.AccountType}/{trade.PeriodNumber}";

    private async Task<IResult> Run(HttpRequest request, Func<string, StrategyRun?, string?, string?> apply)
    {
        if (!Authorized(request)) return Unauthorized();
        var body = await ReadBody(request);
        var testGuid = (string?)body?["testGuid"];
        if (string.IsNullOrEmpty(testGuid)) return Post("Error", "testGuid is required");
        lock (_sync)
        {
            var refused = apply(testGuid, _runs.GetValueOrDefault(testGuid), (string?)body!["warning"]);
            return refused == null ? Post("OK") : Post("Error", refused);
        }
    }

    private string? Set(string testGuid, StrategyRun run)
    {
        _runs[testGuid] = run;
        return null;
    }

    private bool Authorized(HttpRequest request)
    {
        var header = (string?)request.Headers.Authorization;
        if (header == null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        lock (_sync) return _tokens.ContainsKey(header["Bearer ".Length..]);
    }

    private static async Task<JsonNode?> ReadBody(HttpRequest request)
    {
        try
        {
            return await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IResult Post(string status, string? reason = null) => Results.Json(new { status, reason });

    // The error body the client reads (GalteVanError: code, msg).
    private static IResult Error(HttpStatusCode code, string message) =>
        Results.Json(new { code = (int)code, msg = message }, statusCode: (int)code);

    private static IResult Unauthorized() => Error(HttpStatusCode.Unauthorized, "Invalid or missing token");
}
