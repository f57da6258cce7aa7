using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Backtest;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Playback;
using GalteVan.Core.DataProviders.ServerApi;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Core.ViewModels.Instruments;
using GalteVan.DB.DAL;
using GalteVan.Model.Configuration;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Core.Classes;

/// <summary>
/// What the running program shares: the database, the configured connections and their
/// accounts, the instruments met so far and the running strategies. Start brings it up; Shutdown
/// lets running work end.
/// </summary>
public class Session
{
    /// <summary>
    /// The DataProvider code of stored historical (backtest) data.
    /// </summary>
    private const string HistoricalDataProviderCode = "Historical Data";

    private static readonly Lazy<Session> _instance = new Lazy<Session>(() => new Session());
    private readonly object _connectionsLock = new object();

    private Session()
    {
        ActiveAccounts = new ActiveAccountCollection(Accounts);
    }

    public static Session Instance => _instance.Value;

    /// <summary>
    /// Held by code that writes market-data metadata, so two writers do not interleave.
    /// </summary>
    public static SemaphoreSlim DbSemaphoreSlim { get; } = new SemaphoreSlim(1, 1);

    public DbContextFactory DbContextFactory { get; } = new DbContextFactory();

    public ObservableCollection<Account> Accounts { get; } = new ObservableCollection<Account>();

    public ActiveAccountCollection ActiveAccounts { get; }

    public ObservableCollection<ConnectionBase> ConfiguredConnections { get; } = new ObservableCollection<ConnectionBase>();

    /// <summary>
    /// The platform API client made at Start; null when the ApiServerUrl option is not a valid
    /// address.
    /// </summary>
    public IServerApiClient ServerApiClient { get; private set; }

    /// <summary>
    /// Instruments met so far, keyed "{connection id}:{symbol}".
    /// </summary>
    public ConcurrentDictionary<string, Instrument> Instruments { get; } = new ConcurrentDictionary<string, Instrument>();

    public ObservableCollection<InstrumentListViewModel> GlobalInstrumentLists { get; } = new ObservableCollection<InstrumentListViewModel>();

    /// <summary>
    /// The strategies that are loaded; removing one releases it.
    /// </summary>
    public ObservableCollection<object> Strategies { get; } = new ObservableCollection<object>();

    /// <summary>
    /// The synchronization context of the thread that called Start (the UI thread in the program);
    /// the thread pool's when that thread has none.
    /// </summary>
    public SynchronizationContext UiContext { get; private set; }

    public System.Windows.Threading.Dispatcher Dispatcher => System.Windows.Application.Current?.Dispatcher;

    /// <summary>
    /// Brings the program's core up: the database under appDataPath (Documents\GalteVan when not
    /// given) migrated, the options read, file logging started, the bundled custom scripts seeded
    /// into the custom project, that project compiled and loaded (bar types, add-ons), and the
    /// configured connections loaded, those set to auto-connect being connected.
    /// </summary>
    public void Start(string appDataPath = null)
    {
        UiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        appDataPath = string.IsNullOrWhiteSpace(appDataPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan")
            : appDataPath;

        DbContextFactory.Init(appDataPath);
        using (var context = DbContextFactory.GetContext())
        {
            context.Migrate();
            SystemOptions.Instance.Load(context);
            ServerApiClient = CreateServerApiClient(context);
        }

        LogController.Init();
        BundledCustomScriptSeeder.Seed(SystemOptions.Instance.CstPrjPath, SystemOptions.Instance.CstPrjDllPath);
        CustomScriptCompiler.CompileAsync(SystemOptions.Instance.CstPrjPath, SystemOptions.Instance.CstPrjDllPath).GetAwaiter().GetResult();
        KucoinGatewayTransportRuntime.Configure(options => new KucoinGatewayTransport(options));
        LoadConfiguredConnections();
        LogController.Print("GalteVan started.", true);
    }

    /// <summary>
    /// Releases the detached strategies, then waits until no strategy run or compile holds the
    /// strategy runtime.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        DetachedStrategyService.Instance.ReleaseAll();
        return StrategyRunCoordinator.Instance.WaitForIdleAsync(cancellationToken);
    }

    /// <summary>
    /// One connection object per Connections row, of the class its provider code names, with its
    /// ConnectionOptions rows applied to its options; the historical-data row becomes the backtest
    /// connection. A row whose provider has no connection class here is skipped with a log line.
    /// Prepare, when given, sees each new connection before it auto-connects.
    /// </summary>
    public void LoadConfiguredConnections(Action<ConnectionBase> prepare = null)
    {
        List<Connection> rows;
        using (var context = DbContextFactory.GetContext())
        {
            rows = context.Connections
                .Include(connection => connection.DataProvider)
                .Include(connection => connection.Options)
                .OrderBy(connection => connection.Id)
                .ToList();
        }

        foreach (var row in rows)
        {
            if (GetConnection(row.Id) != null)
                continue;

            string providerCode = row.DataProvider?.Code;
            if (string.Equals(providerCode, HistoricalDataProviderCode, StringComparison.OrdinalIgnoreCase))
            {
                EnsureBacktestConnection();
                continue;
            }

            var connectionType = FindConnectionType(providerCode);
            if (connectionType == null)
            {
                LogController.Print($"Connection {row.Name} is not loaded: no connection for provider {providerCode}.", true);
                continue;
            }

            var connection = (ConnectionBase)Activator.CreateInstance(connectionType);
            connection.Id = row.Id;
            connection.Name = row.Name;
            connection.DataProviderId = row.DataProviderId;
            connection.DataProvider = providerCode;
            connection.Options ??= CreateOptions(connectionType);
            connection.Options.Name = row.Name;
            connection.Options.DataProvider = providerCode;
            connection.Options.DataProviderId = row.DataProviderId;
            ApplyOptions(connection.Options, row.Options);
            prepare?.Invoke(connection);

            lock (_connectionsLock)
            {
                ConfiguredConnections.Add(connection);
            }

            if (connection.Options.AutoConnect)
                connection.Connect();
        }
    }

    /// <summary>
    /// The platform API client from the ApiServerUrl, ApiUserName and ApiPassword options: the
    /// normalized address becomes ServerEndpoints.BaseUrl. The options hold no API key, so a fixed
    /// one is sent to the token endpoint; login and password decide there. Null, with a log line,
    /// when the address is not valid.
    /// </summary>
    public static IServerApiClient CreateServerApiClient(GalteVanContext context)
    {
        var options = context.SystemOptions.ToList();
        string Option(string code) => options.FirstOrDefault(option => option.Code == code)?.Value ?? string.Empty;

        if (!GalteVanPlatformEndpoints.TryNormalizeApiBaseUrl(Option("ApiServerUrl"), out var baseUrl, out var error))
        {
            LogController.Print($"The platform API client is not started: {error}", true);
            return null;
        }

        ServerEndpoints.BaseUrl = baseUrl;
        return new ServerClient(new ClientConfiguration
        {
            ApiKey = "GalteVan",
            UserName = Option("ApiUserName"),
            Password = Option("ApiPassword"),
            ServerName = baseUrl
        });
    }

    /// <summary>
    /// The connection for stored historical data, created on first use together with its
    /// Connections row, so it has a lasting id.
    /// </summary>
    public BacktestConnection EnsureBacktestConnection()
    {
        lock (_connectionsLock)
        {
            var existing = ConfiguredConnections.OfType<BacktestConnection>().FirstOrDefault();
            if (existing != null)
                return existing;

            using var context = DbContextFactory.GetContext();
            var provider = context.DataProviders.First(dataProvider => dataProvider.Code == HistoricalDataProviderCode);
            var row = context.Connections.FirstOrDefault(connection => connection.DataProviderId == provider.Id);
            if (row == null)
            {
                row = new Connection { Name = "Backtest", DataProviderId = provider.Id };
                context.Connections.Add(row);
                context.SaveChanges();
            }

            var backtest = new BacktestConnection
            {
                Id = row.Id,
                DataProviderId = provider.Id
            };
            ConfiguredConnections.Add(backtest);
            return backtest;
        }
    }

    /// <summary>
    /// The connection that replays stored historical data as a live feed, created on first use
    /// (of its provider's DataProviders row when one is seeded) and listed with the configured
    /// connections.
    /// </summary>
    public PlaybackConnection EnsurePlaybackConnection()
    {
        lock (_connectionsLock)
        {
            var existing = ConfiguredConnections.OfType<PlaybackConnection>().FirstOrDefault();
            if (existing != null)
                return existing;

            var playback = new PlaybackConnection();
            using (var context = DbContextFactory.GetContext())
            {
                var provider = context.DataProviders.FirstOrDefault(dataProvider => dataProvider.Code == playback.Options.DataProvider);
                if (provider != null)
                    playback.DataProviderId = playback.Options.DataProviderId = provider.Id;
            }

            ConfiguredConnections.Add(playback);
            return playback;
        }
    }

    public IConnection GetConnection(int connectionId)
    {
        lock (_connectionsLock)
        {
            return ConfiguredConnections.FirstOrDefault(connection => connection?.Id == connectionId);
        }
    }

    /// <summary>
    /// The account orders go to for a connection: its active broker account, else its server paper
    /// account, else its local paper account, else any active account of it.
    /// </summary>
    public Account GetAccount(IConnection connection)
    {
        if (connection == null)
            return null;

        var active = Accounts.Where(account => ReferenceEquals(account.Connection, connection) && account.IsActive).ToList();
        return active.FirstOrDefault(account => account.AccountType == AccountType.Broker)
               ?? active.FirstOrDefault(account => account.AccountType == AccountType.ServerPaper)
               ?? active.FirstOrDefault(account => account.AccountType == AccountType.LocalPaper)
               ?? active.FirstOrDefault();
    }

    /// <summary>
    /// The instrument for a symbol (matched on Symbol, LocalSymbol or provider id, ignoring case):
    /// one met before, else the stored one, rows of configured connections first. Null when none
    /// is known. A stored one is remembered in Instruments.
    /// </summary>
    public async Task<Instrument> GetInstrument(string symbol, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return null;

        symbol = symbol.Trim();
        var known = InstrumentProviderIdentity.SelectPreferred(Instruments.Values.Where(instrument => MatchesSymbol(instrument, symbol)));
        if (known != null)
            return known;

        string upper = symbol.ToUpperInvariant();
        List<Instrument> stored;
        await DbSemaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var context = DbContextFactory.GetContext();
            stored = await context.Instruments
                .Where(instrument => instrument.Symbol.ToUpper() == upper ||
                                     instrument.LocalSymbol.ToUpper() == upper ||
                                     instrument.DpId.ToUpper() == upper)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            DbSemaphoreSlim.Release();
        }

        var configuredIds = ConfiguredConnections.Select(connection => connection.Id).ToHashSet();
        var preferred = InstrumentProviderIdentity.SelectPreferred(stored.Where(instrument => configuredIds.Contains(instrument.ConnectionId)))
                        ?? InstrumentProviderIdentity.SelectPreferred(stored);
        if (preferred != null)
            Instruments.TryAdd($"{preferred.ConnectionId}:{preferred.Symbol ?? symbol}", preferred);

        return preferred;
    }

    /// <summary>
    /// Stores the instruments a connection's instrument search adds (Instruments... hands them
    /// here), so the chart's instrument selector offers them. One already stored for the
    /// connection is skipped: the same provider id where the instrument has one (IB's Symbol is
    /// the underlying, shared by its futures and options), else the same symbol.
    /// </summary>
    public void StoreInstruments(List<Instrument> instruments)
    {
        using var context = DbContextFactory.GetContext();
        var added = instruments
            .Where(instrument => !context.Instruments.Any(stored => stored.ConnectionId == instrument.ConnectionId &&
                (string.IsNullOrEmpty(instrument.DpId) ? stored.Symbol == instrument.Symbol : stored.DpId == instrument.DpId)))
            .ToList();
        context.Instruments.AddRange(added);
        context.SaveChanges();
        LogController.Print($"{added.Count} instrument(s) stored, {instruments.Count - added.Count} already there.");
    }

    /// <summary>
    /// The saved instrument lists with their instruments.
    /// </summary>
    public IEnumerable<InstrumentListViewModel> GetInstrumentLists()
    {
        using var context = DbContextFactory.GetContext();
        return context.InstrumentLists
            .Include(list => list.InstrumentInstrumentLists)
            .ThenInclude(link => link.Instrument)
            .OrderBy(list => list.Name)
            .ToList()
            .Select(list => new InstrumentListViewModel
            {
                Id = list.Id,
                Name = list.Name,
                Instruments = new ObservableCollection<InstrumentViewModel>(list.InstrumentInstrumentLists
                    .Where(link => link.Instrument != null)
                    .Select(link => new InstrumentViewModel(link.Instrument)))
            })
            .ToList();
    }

    public DataProvider GetDataProvider(int dataProviderId)
    {
        using var context = DbContextFactory.GetContext();
        return context.DataProviders.FirstOrDefault(provider => provider.Id == dataProviderId);
    }

    /// <summary>
    /// Logs a connection's status change, with the reason when one is given.
    /// </summary>
    public void ConnectionStatusChanged(ConnectionStatus previous, ConnectionStatus current, int connectionId, string message = null)
    {
        string name = GetConnection(connectionId)?.Name ?? $"connection {connectionId}";
        string text = $"{name}: {previous.ToString().ToLowerInvariant()} -> {current.ToString().ToLowerInvariant()}";
        LogController.Print(string.IsNullOrWhiteSpace(message) ? text + "." : $"{text}. {message}", true);
    }

    /// <summary>
    /// A stored candle as a chart candle. Missing prices and volumes become 0; the close time
    /// falls back to the open time. A bar made of finer bars keeps the last of them (LastPart).
    /// </summary>
    public static ICandle MapHistoricalCandle(IHistoricalCandle candle)
    {
        var provenance = candle as IHistoricalCandleProvenance;
        return new Candle
        {
            LastPart = (candle as Managers.HistoricalDataManager.AggregatedCandle)?.LastPart is { } part ? MapHistoricalCandle(part) : null,
            t = candle.Time,
            ct = candle.CloseTime == default ? candle.Time : candle.CloseTime,
            O = candle.Open.GetValueOrDefault(),
            H = candle.High.GetValueOrDefault(),
            L = candle.Low.GetValueOrDefault(),
            C = candle.Close.GetValueOrDefault(),
            V = candle.Volume.GetValueOrDefault(),
            BidVolume = candle.BidVolume.GetValueOrDefault(),
            AskVolume = candle.AskVolume.GetValueOrDefault(),
            TradeCount = candle.Count,
            IsAggVolume = true,
            IsClosed = candle.IsClosed,
            Origin = provenance?.Origin ?? CandleOrigin.Unknown,
            QualityFlags = provenance?.QualityFlags ?? CandleQualityFlags.None
        };
    }

    private static bool MatchesSymbol(Instrument instrument, string symbol)
    {
        return instrument != null &&
               (string.Equals(instrument.Symbol?.Trim(), symbol, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(instrument.LocalSymbol?.Trim(), symbol, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(instrument.DpId?.Trim(), symbol, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The connection class for a provider code: the provider's folder holds a class of the same
    /// name, the code without spaces, ignoring case ("Kucoin" gives DataProviders.Kucoin.Kucoin).
    /// </summary>
    internal static Type FindConnectionType(string providerCode)
    {
        if (string.IsNullOrWhiteSpace(providerCode))
            return null;

        string name = providerCode.Replace(" ", string.Empty);
        var type = typeof(ConnectionBase).Assembly.GetType($"GalteVan.Core.DataProviders.{name}.{name}", false, true);
        return type != null && !type.IsAbstract && typeof(ConnectionBase).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null
            ? type
            : null;
    }

    /// <summary>
    /// The provider's own options class ({connection class}ConnectionOptions beside it), or the
    /// base options when it has none.
    /// </summary>
    internal static ConnectionOptionsBase CreateOptions(Type connectionType)
    {
        var optionsType = connectionType.Assembly.GetType($"{connectionType.Namespace}.{connectionType.Name}ConnectionOptions");
        return optionsType != null && typeof(ConnectionOptionsBase).IsAssignableFrom(optionsType)
            ? (ConnectionOptionsBase)Activator.CreateInstance(optionsType)
            : new ConnectionOptionsBase();
    }

    /// <summary>
    /// Sets each option property named by a row to the row's value, converted to the property's
    /// type. A row that names no writable property, or whose value does not convert, is skipped
    /// with a log line.
    /// </summary>
    internal static void ApplyOptions(ConnectionOptionsBase options, IEnumerable<ConnectionOption> rows)
    {
        foreach (var row in rows ?? Enumerable.Empty<ConnectionOption>())
        {
            var property = options.GetType().GetProperty(row.Name ?? string.Empty);
            if (property == null || !property.CanWrite)
            {
                LogController.PrintDebug($"[CONNECTIONS] Option {row.Name} of {options.Name} is not known and was skipped.");
                continue;
            }

            try
            {
                var converter = System.ComponentModel.TypeDescriptor.GetConverter(property.PropertyType);
                property.SetValue(options, row.Value == null ? null : converter.ConvertFromInvariantString(row.Value));
            }
            catch (Exception exception) when (exception is NotSupportedException or FormatException or ArgumentException)
            {
                LogController.Print($"Option {row.Name} of connection {options.Name} could not be read: {exception.Message}", true);
            }
        }
    }
}
