// Stand-in for dxFeed's HTTP services that DxFeedClient talks to through DxFeedEndpoints: the token
// service (api/v1/token: login and password give a token), the instrument-profile service (ipf:
// profiles as CSV, all or filtered by TYPE and SYMBOL pattern) and the candle-data service
// (candledata: candles of candle symbols over a time range, as CSV). Written from what the client
// sends and reads; it keeps users, issued tokens, instrument profiles and the candles it is given in
// memory, and builds the candles of the asked period from those. Files are gzip-compressed when
// compression=gzip is asked. Data requests without an issued token are answered 401, candle data
// of symbols it holds nothing for 404.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DxFeedStandIn;

/// <summary>
/// One candle the stand-in holds for a symbol (a trade is a one-tick candle); the candles it
/// serves are built from these.
/// </summary>
public sealed record DxFeedStandInCandle(
    DateTime TimeUtc,
    double Open,
    double High,
    double Low,
    double Close,
    double Volume,
    long Count = 1,
    double BidVolume = 0,
    double AskVolume = 0);

public sealed class DxFeedStandInServer : IAsyncDisposable
{
    public const string TokenPath = "/api/v1/token";
    public const string InstrumentsPath = "/ipf";
    public const string CandleDataPath = "/candledata";

    private const string CandleHeader =
        "#=Candle,EventSymbol,EventTime,Time,Sequence,Count,Open,High,Low,Close,Volume,VWAP,BidVolume,AskVolume,ImpVolatility,OpenInterest";

    private static readonly string[] TimeFormats =
        ["yyyyMMdd-HHmmss.fffzzz", "yyyyMMdd-HHmmsszzz", "yyyyMMdd-HHmmss", "yyyyMMdd"];

    private sealed record Profile(string Type, string Symbol, IReadOnlyDictionary<string, string> Columns);

    private readonly object _sync = new();
    private readonly Dictionary<string, string> _users = new();
    private readonly HashSet<string> _tokens = new();
    private readonly List<Profile> _profiles = new();
    private readonly Dictionary<string, List<DxFeedStandInCandle>> _candles = new(StringComparer.OrdinalIgnoreCase);
    private WebApplication _app = null!;

    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>The token service, at the Server option's host.</summary>
    public Uri TokenAddress => new(BaseAddress, TokenPath);

    /// <summary>The instrument-profile service, at the Server option's host.</summary>
    public Uri InstrumentsAddress => new(BaseAddress, InstrumentsPath);

    /// <summary>The candle-data service, at the Server option's host.</summary>
    public Uri CandleDataAddress => new(BaseAddress, CandleDataPath);

    public static async Task<DxFeedStandInServer> StartAsync(int port = 0)
    {
        var server = new DxFeedStandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        server._app = builder.Build();
        server._app.MapPost(TokenPath, server.Token);
        server._app.MapGet(InstrumentsPath, server.Instruments);
        server._app.MapGet(CandleDataPath, server.CandleData);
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

    /// <summary>
    /// Adds an instrument profile of the type ("FUTURE", "PRODUCT", ...) with the given columns
    /// besides TYPE and SYMBOL, named as in a profile file ("DESCRIPTION", "PRODUCT", "MULTIPLIER").
    /// </summary>
    public void AddInstrument(string type, string symbol, params (string Column, string Value)[] columns)
    {
        var values = columns.ToDictionary(x => x.Column.ToUpperInvariant(), x => x.Value);
        lock (_sync) _profiles.Add(new Profile(type.ToUpperInvariant(), symbol, values));
    }

    /// <summary>
    /// Adds candles of a symbol ("AAPL"); candle data of any period of it is built from them.
    /// </summary>
    public void AddCandles(string symbol, params DxFeedStandInCandle[] candles)
    {
        lock (_sync)
        {
            if (!_candles.TryGetValue(symbol, out var list))
            {
                _candles[symbol] = list = new List<DxFeedStandInCandle>();
            }

            list.AddRange(candles);
        }
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// A known login and password get {"status":"OK","token":...}; anything else
    /// {"status":"ERROR","reason":...}, both with 200 as the client reads the status from the body.
    /// </summary>
    private async Task<IResult> Token(HttpRequest request)
    {
        JsonNode? body;
        try
        {
            body = await JsonNode.ParseAsync(request.Body);
        }
        catch (System.Text.Json.JsonException)
        {
            body = null;
        }

        var login = (string?)body?["login"];
        var password = (string?)body?["password"];
        lock (_sync)
        {
            if (login == null || !_users.TryGetValue(login, out var known) || known != password)
            {
                return Results.Json(new { status = "ERROR", reason = "Invalid login or password" });
            }

            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return Results.Json(new { status = "OK", token });
        }
    }

    /// <summary>
    /// The profiles, or those whose type is one of TYPE and whose symbol matches one of the SYMBOL
    /// patterns ('*' any text, '?' one character; case counts), as a profile file: per type a
    /// "#TYPE::=..." header line, then its rows, then "##COMPLETE".
    /// </summary>
    private IResult Instruments(HttpRequest request)
    {
        if (!Authorized(request)) return Results.StatusCode(StatusCodes.Status401Unauthorized);

        var types = List(request.Query["type"]);
        var patterns = List(request.Query["symbol"]).Select(Pattern).ToList();
        List<Profile> found;
        lock (_sync)
        {
            found = _profiles
                .Where(x => types.Count == 0 || types.Contains(x.Type, StringComparer.Ordinal))
                .Where(x => patterns.Count == 0 || patterns.Any(p => p.IsMatch(x.Symbol)))
                .ToList();
        }

        var text = new StringBuilder();
        foreach (var group in found.GroupBy(x => x.Type))
        {
            var columns = group.SelectMany(x => x.Columns.Keys).Distinct().ToList();
            text.Append('#').Append(group.Key).Append("::=TYPE,SYMBOL");
            columns.ForEach(x => text.Append(',').Append(x));
            text.Append('\n');
            foreach (var profile in group)
            {
                text.Append(Csv(profile.Type)).Append(',').Append(Csv(profile.Symbol));
                columns.ForEach(x => text.Append(',').Append(Csv(profile.Columns.GetValueOrDefault(x, ""))));
                text.Append('\n');
            }
        }

        text.Append("##COMPLETE\n");
        return File(request, text.ToString());
    }

    /// <summary>
    /// Candles of each candle symbol in symbols ("AAPL{=5m}": period count and type t, s, m, h, d,
    /// w or mo; no period is one tick) from start to stop (both inclusive), built from the held
    /// candles in that range: time periods aligned to midnight UTC (weeks to Monday, months to the
    /// first), tick periods as runs of that many held candles. A symbol with none in the range
    /// gives one row of NaN, as the service answers. 404 when no symbol asked is held, 400 for a
    /// bad request.
    /// </summary>
    private IResult CandleData(HttpRequest request)
    {
        if (!Authorized(request)) return Results.StatusCode(StatusCodes.Status401Unauthorized);

        if (!string.Equals(request.Query["records"], "Candle", StringComparison.Ordinal) ||
            !TryParseTime(request.Query["start"], out var start))
        {
            return Results.BadRequest();
        }

        var stop = DateTime.MaxValue;
        if (!string.IsNullOrEmpty(request.Query["stop"]) && !TryParseTime(request.Query["stop"], out stop))
        {
            return Results.BadRequest();
        }

        var text = new StringBuilder(CandleHeader).Append('\n');
        var held = 0;
        // Commas inside a symbol's braces ("AAPL{=5m,price=bid}") do not separate symbols.
        foreach (var symbol in Regex.Split(request.Query["symbols"].ToString(), @",(?![^{]*\})").Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            if (!TryParsePeriod(symbol, out var baseSymbol, out var count, out var unit))
            {
                return Results.BadRequest();
            }

            List<DxFeedStandInCandle> candles;
            lock (_sync)
            {
                if (!_candles.TryGetValue(baseSymbol, out var all)) continue;
                candles = all.Where(x => x.TimeUtc >= start && x.TimeUtc <= stop).OrderBy(x => x.TimeUtc).ToList();
            }

            held++;
            var built = Build(candles, count, unit);
            if (built.Count == 0)
            {
                text.Append("Candle,").Append(Csv(symbol)).Append(',').Append(Time(start)).Append(',').Append(Time(start))
                    .Append(",0,NaN,NaN,NaN,NaN,NaN,NaN,NaN,NaN,NaN,NaN,NaN\n");
            }

            foreach (var (time, part) in built)
            {
                var volume = part.Sum(x => x.Volume);
                var vwap = volume > 0 ? part.Sum(x => x.Close * x.Volume) / volume : double.NaN;
                text.Append("Candle,").Append(Csv(symbol)).Append(',').Append(Time(time)).Append(',').Append(Time(time))
                    .Append(",0,").Append(part.Sum(x => x.Count))
                    .Append(',').Append(Number(part[0].Open))
                    .Append(',').Append(Number(part.Max(x => x.High)))
                    .Append(',').Append(Number(part.Min(x => x.Low)))
                    .Append(',').Append(Number(part[^1].Close))
                    .Append(',').Append(Number(volume))
                    .Append(',').Append(Number(vwap))
                    .Append(',').Append(Math.Round(part.Sum(x => x.BidVolume)).ToString(CultureInfo.InvariantCulture))
                    .Append(',').Append(Math.Round(part.Sum(x => x.AskVolume)).ToString(CultureInfo.InvariantCulture))
                    .Append(",NaN,NaN\n");
            }
        }

        return held == 0 ? Results.NotFound() : File(request, text.ToString());
    }

    private static List<(DateTime Time, List<DxFeedStandInCandle> Part)> Build(List<DxFeedStandInCandle> candles, int count, string unit)
    {
        if (unit == "t")
        {
            return candles.Chunk(count).Select(x => (x[0].TimeUtc, x.ToList())).ToList();
        }

        return candles.GroupBy(x => Bucket(x.TimeUtc, count, unit))
            .Select(x => (x.Key, x.ToList()))
            .ToList();
    }

    private static DateTime Bucket(DateTime time, int count, string unit)
    {
        var day = time.Date;
        switch (unit)
        {
            case "s":
            case "m":
            case "h":
                var size = count * (unit == "s" ? 1L : unit == "m" ? 60L : 3600L);
                var seconds = (long)(time - day).TotalSeconds;
                return day.AddSeconds(seconds - seconds % size);
            case "d":
                return day.AddDays(-(day.Ticks / TimeSpan.TicksPerDay % count));
            case "w":
                var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                var weeks = (monday - new DateTime(1970, 1, 5)).Days / 7;
                return monday.AddDays(-7 * (weeks % count));
            default:
                var months = time.Year * 12 + time.Month - 1;
                months -= months % count;
                return new DateTime(months / 12, months % 12 + 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }
    }

    private static bool TryParsePeriod(string symbol, out string baseSymbol, out int count, out string unit)
    {
        var brace = symbol.IndexOf('{');
        baseSymbol = (brace >= 0 ? symbol[..brace] : symbol).Trim();
        count = 1;
        unit = "t";
        if (brace < 0) return baseSymbol.Length > 0;

        var match = Regex.Match(symbol[brace..], @"^\{=(\d*)(mo|t|s|m|h|d|w)(,[^}]*)?\}$");
        if (!match.Success) return false;
        if (match.Groups[1].Length > 0) count = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        unit = match.Groups[2].Value;
        return baseSymbol.Length > 0 && count > 0;
    }

    private static bool TryParseTime(string? text, out DateTime time)
    {
        return DateTime.TryParseExact(text, TimeFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time);
    }

    private bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        lock (_sync) return _tokens.Contains(header["Bearer ".Length..]);
    }

    private static IResult File(HttpRequest request, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        if (!string.Equals(request.Query["compression"], "gzip", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Bytes(bytes, "text/csv");
        }

        using var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true))
        {
            gzip.Write(bytes);
        }

        return Results.Bytes(packed.ToArray(), "application/gzip");
    }

    private static List<string> List(string? value)
    {
        return (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    private static Regex Pattern(string pattern)
    {
        return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
    }

    private static string Csv(string value)
    {
        return value.IndexOfAny([',', '"', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private static string Time(DateTime time) => time.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-0000";

    private static string Number(double value) => double.IsNaN(value) ? "NaN" : value.ToString("R", CultureInfo.InvariantCulture);
}
