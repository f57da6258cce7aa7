using GalteVan.Chart.Interfaces;

namespace GalteVan.Chart.Classes;

/// <summary>
/// Builds UniRenko bricks from prices. Each brick is measured from the previous brick's close (the
/// first from the first price): it closes at that close plus TrendTicks in the direction of the
/// last brick, or at that close minus ReversalTicks against it (before the first brick both ways
/// use TrendTicks). A move past several levels closes several bricks at once. A new brick's open is
/// drawn OpenOffsetTicks back from the previous close, against the direction of the brick just closed.
/// </summary>
public class UniRenkoProcessor
{
    private readonly UniRenkoSettings _settings;
    private UniRenkoCandle? _current;
    private double _reference;
    private int _direction;

    public UniRenkoProcessor(UniRenkoSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    private double TickSize => _settings.TickSize > 0 ? _settings.TickSize : 0.01;

    private double TrendSize => Math.Max(1, _settings.TrendTicks) * TickSize;

    private double ReversalSize => Math.Max(1, _settings.ReversalTicks) * TickSize;

    public void Reset()
    {
        _current = null;
        _reference = 0;
        _direction = 0;
    }

    public UniRenkoCandle? GetCurrentBrick() => _current;

    /// <summary>
    /// A history candle is walked as open, the nearer extreme, the farther extreme, close (low
    /// first for a rising candle, high first for a falling one); its volume comes with the close.
    /// Returns the bricks it completed.
    /// </summary>
    public IReadOnlyList<UniRenkoCandle> ProcessCandle(ICandle candle)
    {
        var completed = new List<UniRenkoCandle>();
        if (candle == null)
            return completed;

        var closeTime = candle.ct == default ? candle.t : candle.ct;
        bool rising = candle.C >= candle.O;
        completed.AddRange(ProcessTick(candle.O, 0, candle.t));
        completed.AddRange(ProcessTick(rising ? candle.L : candle.H, 0, closeTime));
        completed.AddRange(ProcessTick(rising ? candle.H : candle.L, 0, closeTime));
        completed.AddRange(ProcessTick(candle.C, candle.V, closeTime));
        return completed;
    }

    /// <summary>
    /// Returns the bricks this price closed, oldest first; the brick still open is read through
    /// GetCurrentBrick.
    /// </summary>
    public IReadOnlyList<UniRenkoCandle> ProcessTick(double price, double volume, DateTime time)
    {
        var completed = new List<UniRenkoCandle>();
        if (double.IsNaN(price) || double.IsInfinity(price))
            return completed;

        if (_current == null)
        {
            _reference = price;
            _current = NewBrick(price, price, time);
        }

        _current.TickCount++;
        _current.V += Math.Max(0, volume);
        _current.ct = time;

        while (true)
        {
            double upLevel = _reference + (_direction < 0 ? ReversalSize : TrendSize);
            double downLevel = _reference - (_direction > 0 ? ReversalSize : TrendSize);
            int closeDirection = price >= upLevel - TickSize * 1e-9 ? 1
                : price <= downLevel + TickSize * 1e-9 ? -1
                : 0;
            if (closeDirection == 0)
                break;

            double close = closeDirection > 0 ? upLevel : downLevel;
            _current.C = close;
            _current.H = Math.Max(_current.H, close);
            _current.L = Math.Min(_current.L, close);
            _current.IsClosed = true;
            completed.Add(_current);

            _direction = closeDirection;
            _reference = close;
            double open = close - closeDirection * _settings.OpenOffsetTicks * TickSize;
            _current = NewBrick(open, close, time);
            _current.TickCount = 1;
        }

        _current.C = price;
        _current.H = Math.Max(_current.H, price);
        _current.L = Math.Min(_current.L, price);
        return completed;
    }

    private static UniRenkoCandle NewBrick(double open, double price, DateTime time)
    {
        return new UniRenkoCandle
        {
            t = time,
            ct = time,
            O = open,
            H = Math.Max(open, price),
            L = Math.Min(open, price),
            C = price,
            V = 0,
            IsClosed = false
        };
    }
}
