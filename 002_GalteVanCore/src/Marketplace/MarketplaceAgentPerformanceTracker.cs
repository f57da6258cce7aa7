/*
 * Tracks profit and loss for the orders of one runtime owner on one account. It keeps a net
 * position per instrument and a realized total that resets each UTC day. The constructor loads a
 * JSON ledger from disk, subscribes to the account's order and position events, then replays the
 * account's current orders as a bootstrap. Record turns growth in each order's cumulative fill and
 * fee into ledger updates and saves the whole state. Snapshot adds unrealized PnL read from the
 * account's positions, and one lock object guards all mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteVan.Core.Classes;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using Account = GalteVan.Core.Market.Account;

namespace GalteVan.Core.Marketplace;

internal sealed class MarketplaceAgentPerformanceTracker : IDisposable
{
  /// <summary>
  /// Web defaults give camelCase property names and case-insensitive reading for the persisted
  /// ledger document.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

  private readonly Account _account;
  /// <summary>
  /// Orders count only when their StrategyOwnerId equals this value exactly (ordinal,
  /// case-sensitive); it also feeds the persistence file name.
  /// </summary>
  private readonly string _runtimeOwnerId;
  private readonly string _persistencePath;
  private readonly object _gate = new();
  /// <summary>
  /// Last seen cumulative filled quantity and fee per order Guid; Record applies only the growth
  /// past these, so a repeated order event cannot count a fill twice.
  /// </summary>
  private readonly Dictionary<string, RecordedOrder> _orders = new(StringComparer.OrdinalIgnoreCase);
  private readonly Dictionary<string, InstrumentLedger> _instruments = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// UTC date that _dailyRealizedPnl belongs to; it is compared with the current UTC date before
  /// every read and record.
  /// </summary>
  private DateTime _realizedDayUtc = DateTime.UtcNow.Date;
  private decimal _dailyRealizedPnl;
  /// <summary>
  /// Set when a rollover save or an order event handler throws; Snapshot reports it as its last
  /// argument being false.
  /// </summary>
  private bool _ledgerFaulted;
  private bool _disposed;

  public MarketplaceAgentPerformanceTracker(Account account, string runtimeOwnerId, string? persistencePath = null)
  {
    _account = account ?? throw new ArgumentNullException(nameof(account));
    _runtimeOwnerId = string.IsNullOrWhiteSpace(runtimeOwnerId)
      ? throw new ArgumentException("A runtime owner id is required.", nameof(runtimeOwnerId))
      : runtimeOwnerId;
    _persistencePath = string.IsNullOrWhiteSpace(persistencePath)
      ? ResolvePersistencePath(account, runtimeOwnerId)
      : persistencePath;
    // Loading before the bootstrap replay fills _orders with previously counted fills, so the
    // replay sees zero deltas for them instead of adding them again.
    Load();

    _account.OnOrdersChanged += AccountOnOrdersChanged;
    _account.OnPositionsChanged += AccountOnPositionsChanged;
    // A bootstrap fill or fee without a fill date throws here; the catch removes the handlers
    // added above before rethrowing, because the caller never receives an instance to dispose.
    try
    {
      Record(_account.GetOrdersSnapshot(), isBootstrap: true);
    }
    catch
    {
      Dispose();
      throw;
    }
  }

  public event EventHandler? Changed;

  /// <summary>
  /// Unrealized PnL is null when open ledger positions cannot be matched to account positions, and
  /// the last argument is false once the ledger has faulted.
  /// </summary>
  public MarketplaceAgentPerformanceSnapshot Snapshot
  {
    get
    {
      lock (_gate)
      {
        ResetDailyRealizedIfNeeded();
        return new MarketplaceAgentPerformanceSnapshot(
          _dailyRealizedPnl,
          ResolveUnrealizedPnl(),
          BuildPositionText(),
          _instruments.Values.Any(item => item.SignedQuantity != 0m),
          !_ledgerFaulted);
      }
    }
  }

  /// <summary>
  /// Returns a new dictionary built under the lock, holding only instruments with a non-zero net
  /// quantity.
  /// </summary>
  internal IReadOnlyDictionary<string, decimal> OwnedPositionQuantities
  {
    get
    {
      lock (_gate)
      {
        return _instruments
          .Where(item => item.Value.SignedQuantity != 0m)
          .ToDictionary(
            item => item.Key,
            item => item.Value.SignedQuantity,
            StringComparer.OrdinalIgnoreCase);
      }
    }
  }

  /// <summary>
  /// Orders are filtered to this owner, then sorted by fill date, falling back to the init date,
  /// with undated orders last and ties broken by Guid, so fills reach the average-cost ledger in
  /// time order. ToArray materializes the list before any state changes.
  /// </summary>
  internal void Record(IEnumerable<Order>? orders, bool isBootstrap = false)
  {
    var realizedChanged = false;
    var ordersChanged = false;
    lock (_gate)
    {
      ResetDailyRealizedIfNeeded();
      foreach (var order in (orders ?? Enumerable.Empty<Order>())
                 .Where(order =>
                   order is not null
                   && string.Equals(order.StrategyOwnerId, _runtimeOwnerId, StringComparison.Ordinal)
                   && !string.IsNullOrWhiteSpace(order.Guid)
                   && order.Instrument is not null)
                 .OrderBy(order => order.OrderFillDate ?? (order.OrderInitDate == default ? DateTime.MaxValue : order.OrderInitDate))
                 .ThenBy(order => order.Guid, StringComparer.OrdinalIgnoreCase)
                 .ToArray())
      {
        // Cumulative values from the order; NaN, infinity, out-of-range and negative inputs become
        // zero.
        var filled = ToNonNegativeDecimal(order.FilledQuantity);
        var fee = ToNonNegativeDecimal(order.Fee);
        _orders.TryGetValue(order.Guid, out var previous);
        // Only growth is applied: stored 2 and incoming 5 give a delta of 3, while incoming 1
        // gives 0 rather than a negative delta.
        var filledDelta = Math.Max(0m, filled - (previous?.FilledQuantity ?? 0m));
        var feeDelta = Math.Max(0m, fee - (previous?.Fee ?? 0m));
        // A fill with no fill date counts as today's.
        var fillDay = order.OrderFillDate?.ToUniversalTime().Date;
        var fillIsCurrent = fillDay is null || fillDay.Value == _realizedDayUtc;

        var fillApplied = false;
        // A fill whose price is not a positive finite number is not applied yet.
        if (filledDelta > 0m && TryToPositiveDecimal(order.FillPrice, out var fillPrice))
        {
          // During bootstrap an undated fill cannot be placed on a day, so construction fails
          // rather than guessing.
          if (isBootstrap && fillDay is null)
            throw new InvalidOperationException("A historical marketplace agent fill has no fill timestamp. Starting is blocked because today's loss cannot be reconstructed safely.");
          ApplyFill(order, filledDelta, fillPrice, fillIsCurrent);
          fillApplied = true;
          realizedChanged = true;
        }

        // Fees from earlier days are stored but never subtracted from today's total.
        if (feeDelta > 0m && fillIsCurrent)
        {
          if (isBootstrap && fillDay is null)
            throw new InvalidOperationException("A historical marketplace agent fee has no fill timestamp. Starting is blocked because today's loss cannot be reconstructed safely.");
          _dailyRealizedPnl -= feeDelta;
          realizedChanged = true;
        }

        // When a fill delta was skipped for lack of a price, the old quantity is kept so a later
        // event that carries a price applies it. Otherwise the larger value is kept: stored 2,
        // incoming 5 without a price stays 2, but with a price becomes 5.
        var storedFilled = filledDelta > 0m && !fillApplied
          ? (previous?.FilledQuantity ?? 0m)
          : Math.Max(filled, previous?.FilledQuantity ?? 0m);
        var next = new RecordedOrder(storedFilled, Math.Max(fee, previous?.Fee ?? 0m));
        // The record compares by value, so an unchanged order causes no write.
        if (previous != next)
        {
          _orders[order.Guid] = next;
          ordersChanged = true;
        }
      }

      // The save runs inside the lock so the file matches memory; a failed save propagates out of
      // Record.
      if (realizedChanged || ordersChanged)
        Save();
    }

    // Raised after the lock is released, and only for fills or fees, not for bookkeeping-only
    // changes.
    if (realizedChanged)
      Changed?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// Average-cost position update. When no instrument key resolves, the fill is dropped, yet Record
  /// still stores the order's new filled quantity.
  /// </summary>
  private void ApplyFill(Order order, decimal quantity, decimal fillPrice, bool includeDailyRealized)
  {
    var instrument = ResolveInstrument(order);
    if (string.IsNullOrWhiteSpace(instrument))
      return;

    // Sell and SellShort are negative; every other action counts as buying.
    var signedFillQuantity = order.OrderAction is OrderAction.Sell or OrderAction.SellShort
      ? -quantity
      : quantity;
    if (signedFillQuantity == 0m)
      return;

    if (!_instruments.TryGetValue(instrument, out var ledger))
    {
      // The point value is resolved once, when the instrument is first seen, and is kept after
      // that.
      ledger = new InstrumentLedger { PointValue = ResolvePointValue(order.Instrument) };
      _instruments.Add(instrument, ledger);
    }

    var currentSigned = ledger.SignedQuantity;
    // Opening or adding: long 2 at 100, then buy 3 at 110, gives an average of (200 + 330) / 5 =
    // 106 and a quantity of 5.
    if (currentSigned == 0m || Math.Sign(currentSigned) == Math.Sign(signedFillQuantity))
    {
      var currentAbs = Math.Abs(currentSigned);
      var addedAbs = Math.Abs(signedFillQuantity);
      ledger.AverageEntryPrice = ((ledger.AverageEntryPrice * currentAbs) + (fillPrice * addedAbs)) / (currentAbs + addedAbs);
      ledger.SignedQuantity = currentSigned + signedFillQuantity;
      return;
    }

    // Reducing or reversing realizes PnL only on the closing part. Long 5 at 106, sell 7 at 100,
    // point value 50: 5 close at (100 − 106) × 5 × 50 = −1500, and the −2 left opens at 100.
    var closingQuantity = Math.Min(Math.Abs(currentSigned), Math.Abs(signedFillQuantity));
    var direction = currentSigned > 0m ? 1m : -1m;
    // Fills dated on earlier days still move the position but leave today's realized total
    // untouched.
    if (includeDailyRealized)
      _dailyRealizedPnl += (fillPrice - ledger.AverageEntryPrice) * closingQuantity * ledger.PointValue * direction;

    var newSigned = currentSigned + signedFillQuantity;
    ledger.SignedQuantity = newSigned;
    // A partial close keeps the existing average entry price.
    if (newSigned == 0m)
      ledger.AverageEntryPrice = 0m;
    else if (Math.Sign(newSigned) != Math.Sign(currentSigned))
      ledger.AverageEntryPrice = fillPrice;
  }

  /// <summary>
  /// Returns null unless every open ledger instrument maps clearly to account positions, so a
  /// partial total is never reported.
  /// </summary>
  private decimal? ResolveUnrealizedPnl()
  {
    var nonFlat = _instruments.Where(item => item.Value.SignedQuantity != 0m).ToArray();
    if (nonFlat.Length == 0)
      return 0m;

    // Quantities of 1e-8 or less are treated as flat.
    var positions = _account.GetPositionsSnapshot()
      .Where(position => position?.Instrument is not null
        && position.MarketPosition != MarketPosition.Flat
        && Math.Abs(position.Quantity) > 0.00000001)
      .ToArray();

    decimal total = 0m;
    foreach (var item in nonFlat)
    {
      var instrumentPositions = positions
        .Where(position => string.Equals(ResolveInstrument(position), item.Key, StringComparison.OrdinalIgnoreCase))
        .ToArray();
      var owned = instrumentPositions
        .Where(position => string.Equals(position.StrategyOwnerId, _runtimeOwnerId, StringComparison.Ordinal))
        .ToArray();

      if (owned.Length > 0)
      {
        // Positions owned by this runtime must add up to the ledger quantity.
        if (!SameQuantity(owned.Sum(GetSignedQuantity), item.Value.SignedQuantity))
          return null;

        foreach (var position in owned)
        {
          if (!position.Unrealized.HasValue || !TryToFiniteDecimal(position.Unrealized.Value, out var value))
            return null;
          total += value;
        }
      }
      else if (instrumentPositions.Length == 1
        && string.IsNullOrWhiteSpace(instrumentPositions[0].StrategyOwnerId)
        && SameQuantity(GetSignedQuantity(instrumentPositions[0]), item.Value.SignedQuantity)
        && instrumentPositions[0].Unrealized is double exclusiveValue
        && TryToFiniteDecimal(exclusiveValue, out var exclusiveDecimal))
      {
        total += exclusiveDecimal;
      }
      else
      {
        return null;
      }
    }

    return total;
  }

  /// <summary>
  /// For example "ES +2, NQ -1", sorted case-insensitively, or "Flat" when nothing is open.
  /// </summary>
  private string BuildPositionText()
  {
    var parts = _instruments
      .Where(item => item.Value.SignedQuantity != 0m)
      .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
      .Select(item => item.Key + " " + FormatQuantity(item.Value.SignedQuantity))
      .ToArray();
    return parts.Length == 0 ? "Flat" : string.Join(", ", parts);
  }

  /// <summary>
  /// Called under the lock at the start of Snapshot and Record. A failed save sets the fault flag
  /// instead of throwing, so the getter stays usable and the reset still holds in memory.
  /// </summary>
  private void ResetDailyRealizedIfNeeded()
  {
    var today = DateTime.UtcNow.Date;
    if (today == _realizedDayUtc)
      return;

    _realizedDayUtc = today;
    _dailyRealizedPnl = 0m;
    try
    {
      Save();
    }
    catch
    {
      _ledgerFaulted = true;
    }
  }

  /// <summary>
  /// Exceptions are caught so they do not reach the account's event raiser; they mark the ledger
  /// faulted and notify listeners so the snapshot shows it.
  /// </summary>
  private void AccountOnOrdersChanged(object? sender, OrderChangeEventArgs args)
  {
    if (_disposed)
      return;
    try
    {
      Record(args?.Orders);
    }
    catch
    {
      lock (_gate)
        _ledgerFaulted = true;
      Changed?.Invoke(this, EventArgs.Empty);
    }
  }

  /// <summary>
  /// Position changes alter unrealized PnL, so listeners are told to read Snapshot again.
  /// </summary>
  private void AccountOnPositionsChanged(object? sender, PositionChangeEventArgs args)
  {
    if (!_disposed)
      Changed?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// A missing file means a fresh ledger. A ledger dated in the future is rejected. Realized PnL is
  /// carried over only from the same UTC day, while orders and positions carry over across days; a
  /// stale day is saved back with today's date.
  /// </summary>
  private void Load()
  {
    if (!File.Exists(_persistencePath))
      return;

    try
    {
      var document = JsonSerializer.Deserialize<LedgerDocument>(File.ReadAllText(_persistencePath), JsonOptions)
        ?? throw new InvalidDataException("The marketplace performance ledger is empty.");
      var today = DateTime.UtcNow.Date;
      var persistedDay = document.RealizedDayUtc.Date;
      if (persistedDay > today)
        throw new InvalidDataException("The marketplace performance ledger is dated in the future.");

      _realizedDayUtc = today;
      _dailyRealizedPnl = persistedDay == today ? document.DailyRealizedPnl : 0m;
      foreach (var item in document.Orders ?? [])
      {
        if (string.IsNullOrWhiteSpace(item.Key) || item.Value is null || item.Value.FilledQuantity < 0m || item.Value.Fee < 0m)
          throw new InvalidDataException("The marketplace performance ledger contains an invalid order.");
        _orders[item.Key] = new RecordedOrder(item.Value.FilledQuantity, item.Value.Fee);
      }

      foreach (var item in document.Instruments ?? [])
      {
        if (string.IsNullOrWhiteSpace(item.Key) || item.Value is null || item.Value.PointValue <= 0m)
          throw new InvalidDataException("The marketplace performance ledger contains an invalid position.");
        _instruments[item.Key] = new InstrumentLedger
        {
          SignedQuantity = item.Value.SignedQuantity,
          AverageEntryPrice = item.Value.AverageEntryPrice,
          PointValue = item.Value.PointValue
        };
      }

      if (persistedDay != today)
        Save();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
    {
      // Only I/O, access, JSON and validation errors are wrapped, which stops construction.
      throw new InvalidOperationException("The marketplace agent performance ledger is unreadable. Starting is blocked so daily-loss history cannot reset silently.", ex);
    }
  }

  /// <summary>
  /// The JSON is written to a .tmp file and moved over the target, so the ledger is replaced in one
  /// move rather than rewritten in place.
  /// </summary>
  private void Save()
  {
    var document = new LedgerDocument
    {
      RealizedDayUtc = _realizedDayUtc,
      DailyRealizedPnl = _dailyRealizedPnl,
      Orders = _orders.ToDictionary(
        item => item.Key,
        item => new RecordedOrderDocument { FilledQuantity = item.Value.FilledQuantity, Fee = item.Value.Fee },
        StringComparer.OrdinalIgnoreCase),
      Instruments = _instruments.ToDictionary(
        item => item.Key,
        item => new InstrumentLedgerDocument
        {
          SignedQuantity = item.Value.SignedQuantity,
          AverageEntryPrice = item.Value.AverageEntryPrice,
          PointValue = item.Value.PointValue
        },
        StringComparer.OrdinalIgnoreCase)
    };
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_persistencePath))
      ?? throw new InvalidOperationException("The marketplace performance ledger path is invalid."));
    var temporaryPath = _persistencePath + ".tmp";
    File.WriteAllText(temporaryPath, JsonSerializer.Serialize(document, JsonOptions));
    File.Move(temporaryPath, _persistencePath, overwrite: true);
  }

  /// <summary>
  /// Dispose only removes the handlers; the handlers also check _disposed in case an event is
  /// already under way.
  /// </summary>
  public void Dispose()
  {
    if (_disposed)
      return;
    _disposed = true;
    _account.OnOrdersChanged -= AccountOnOrdersChanged;
    _account.OnPositionsChanged -= AccountOnPositionsChanged;
  }

  /// <summary>
  /// Uses the first non-null of Symbol, LocalSymbol and DpId; this key must match the one that
  /// ResolveInstrument(Position) produces.
  /// </summary>
  private static string? ResolveInstrument(Order order)
    => order.Instrument.Symbol ?? order.Instrument.LocalSymbol ?? order.Instrument.DpId;

  private static string? ResolveInstrument(Position position)
    => position.Instrument.Symbol ?? position.Instrument.LocalSymbol ?? position.Instrument.DpId;

  /// <summary>
  /// Each hash is the first 20 hex characters of a SHA-256. The account scope joins connection id,
  /// external id (or local id) and provider scope key with newlines, giving one file per owner and
  /// account under LocalApplicationData/GalteVan/Marketplace/Performance.
  /// </summary>
  private static string ResolvePersistencePath(Account account, string runtimeOwnerId)
  {
    var accountId = string.IsNullOrWhiteSpace(account.ExternalAccountId)
      ? account.LocalId?.Trim() ?? string.Empty
      : account.ExternalAccountId!.Trim();
    var accountScope = string.Join(
      "\n",
      account.Connection?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
      accountId,
      account.ProviderScopeKey?.Trim() ?? string.Empty);
    var accountHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountScope))).Substring(0, 20);
    var ownerHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(runtimeOwnerId))).Substring(0, 20);
    var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteVan", "Marketplace", "Performance");
    return Path.Combine(directory, ownerHash + "-" + accountHash + ".json");
  }

  /// <summary>
  /// The sign comes from MarketPosition, not from the quantity's own sign; Flat or a non-finite
  /// quantity gives 0.
  /// </summary>
  private static decimal GetSignedQuantity(Position position)
  {
    if (!TryToFiniteDecimal(position.Quantity, out var quantity))
      return 0m;
    return position.MarketPosition switch
    {
      MarketPosition.Long => Math.Abs(quantity),
      MarketPosition.Short => -Math.Abs(quantity),
      _ => 0m
    };
  }

  /// <summary>
  /// Absorbs double-to-decimal conversion noise up to 1e-8.
  /// </summary>
  private static bool SameQuantity(decimal left, decimal right)
    => Math.Abs(left - right) <= 0.00000001m;

  /// <summary>
  /// Falls back to a point value of 1 when the spec lookup gives a non-positive or non-finite
  /// value.
  /// </summary>
  private static decimal ResolvePointValue(GalteVan.Model.Model.Instrument instrument)
    => TryToPositiveDecimal(FuturesContractSpecs.ResolvePointValue(instrument, instrument?.Multiplier ?? 1), out var value)
      ? value : 1m;

  /// <summary>
  /// Prints up to eight decimals with an explicit sign: "+2", "-1.5", "0".
  /// </summary>
  private static string FormatQuantity(decimal quantity)
    => quantity.ToString("+0.########;-0.########;0", CultureInfo.InvariantCulture);

  private static decimal ToNonNegativeDecimal(double value)
    => TryToFiniteDecimal(value, out var result) ? Math.Max(0m, result) : 0m;

  private static bool TryToPositiveDecimal(double value, out decimal result)
    => TryToFiniteDecimal(value, out result) && result > 0m;

  private static bool TryToFiniteDecimal(double value, out decimal result)
  {
    result = 0m;
    if (double.IsNaN(value) || double.IsInfinity(value))
      return false;
    // The range check comes first because casting an out-of-range double to decimal throws
    // OverflowException.
    if (value > (double)decimal.MaxValue || value < (double)decimal.MinValue)
      return false;
    result = (decimal)value;
    return true;
  }

  /// <summary>
  /// Value equality here drives the change check in Record.
  /// </summary>
  private sealed record RecordedOrder(decimal FilledQuantity, decimal Fee);

  /// <summary>
  /// The persisted JSON shape; it mirrors the in-memory state as plain settable properties.
  /// </summary>
  private sealed class LedgerDocument
  {
    public DateTime RealizedDayUtc { get; set; }
    public decimal DailyRealizedPnl { get; set; }
    public Dictionary<string, RecordedOrderDocument> Orders { get; set; } = [];
    public Dictionary<string, InstrumentLedgerDocument> Instruments { get; set; } = [];
  }

  private sealed class RecordedOrderDocument
  {
    public decimal FilledQuantity { get; set; }
    public decimal Fee { get; set; }
  }

  private sealed class InstrumentLedgerDocument
  {
    public decimal SignedQuantity { get; set; }
    public decimal AverageEntryPrice { get; set; }
    public decimal PointValue { get; set; } = 1m;
  }

  /// <summary>
  /// Mutable in-memory ledger entry, changed in place by ApplyFill.
  /// </summary>
  private sealed class InstrumentLedger
  {
    public decimal SignedQuantity { get; set; }
    public decimal AverageEntryPrice { get; set; }
    public decimal PointValue { get; set; } = 1m;
  }
}
