// STAND-IN ONLY (not part of the real R|API+): builds bars from the simulation's trades, for bar
// replay and live bar subscriptions.
//
// Second and minute bars are aligned to the Unix epoch (a 5-minute bar starts at a multiple of 300
// seconds); daily bars are UTC calendar days and weekly bars UTC weeks starting on Monday (both
// carry SpecifiedDate yyyyMMdd). Tick bars close after the given number of trades and volume bars
// once they reach the given volume; their start and end are the times of their first and last trade.

namespace com.omnesys.rapi
{
    public static partial class RithmicSimulation
    {
        /// <summary>
        /// The bars of a replay request, oldest first; empty when the instrument is unknown or has
        /// no trades in the range.
        /// </summary>
        internal static List<BarInfo> ReplayBars(ReplayBarParams replayParams)
        {
            SimInstrument instrument = FindInstrument(replayParams.Exchange, replayParams.Symbol);
            if (instrument == null)
            {
                return new List<BarInfo>();
            }

            DateTime fromUtc;
            DateTime toUtc;
            if (replayParams.Type == BarType.BarTypeDaily || replayParams.Type == BarType.BarTypeWeekly)
            {
                fromUtc = TryParseCcyymmdd(replayParams.StartCcyymmdd, out DateTime startDate) ? startDate : DateTime.MinValue;
                toUtc = TryParseCcyymmdd(replayParams.EndCcyymmdd, out DateTime endDate) ? endDate.AddDays(1).AddTicks(-1) : DateTime.MaxValue;
            }
            else
            {
                fromUtc = replayParams.StartSsboe > 0 ? FromSsboe(replayParams.StartSsboe, replayParams.StartUsecs) : DateTime.MinValue;
                toUtc = replayParams.EndSsboe > 0 ? FromSsboe(replayParams.EndSsboe, replayParams.EndUsecs) : DateTime.MaxValue;
            }

            SimBarBuilder builder = new SimBarBuilder(replayParams, instrument);
            List<BarInfo> bars = new List<BarInfo>();
            foreach (SimTrade trade in TradesBetween(instrument, DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc), DateTime.SpecifyKind(toUtc, DateTimeKind.Utc)))
            {
                builder.Add(trade, out BarInfo completed);
                if (completed != null)
                {
                    bars.Add(completed);
                }
            }

            if (builder.Current != null)
            {
                bars.Add(builder.Current);
            }

            return bars;
        }
    }

    internal sealed class SimBarBuilder
    {
        private readonly BarType _type;
        private readonly int _size;
        private readonly object _context;
        private readonly string _exchange;
        private readonly string _symbol;
        private BarInfo _current;
        private long _currentBucket;

        public SimBarBuilder(BarParams barParams, SimInstrument instrument)
        {
            _type = barParams.Type;
            _size = Math.Max(1, barParams.Type switch
            {
                BarType.BarTypeTick => barParams.SpecifiedTicks,
                BarType.BarTypeVolume => barParams.SpecifiedVolume,
                BarType.BarTypeSecond => barParams.SpecifiedSeconds,
                BarType.BarTypeMinute => barParams.SpecifiedMinutes,
                _ => 1
            });
            _context = barParams.Context;
            Params = barParams;
            _exchange = instrument.Exchange;
            _symbol = instrument.Symbol;
        }

        public BarParams Params { get; }

        /// <summary>
        /// A copy of the bar being built, or null before the first trade.
        /// </summary>
        public BarInfo Current => _current == null ? null : Copy(_current);

        /// <summary>
        /// Adds a trade and returns a copy of the bar it went into. When the trade started a new
        /// bar, completed is a copy of the bar it closed.
        /// </summary>
        public BarInfo Add(SimTrade trade, out BarInfo completed)
        {
            completed = null;
            long bucket = BucketOf(trade.TimeUtc);
            bool startNew = _current == null || _type switch
            {
                BarType.BarTypeTick => _current.NumTrades >= _size,
                BarType.BarTypeVolume => _current.Volume >= _size,
                _ => bucket > _currentBucket
            };

            int ssboe = RithmicSimulation.ToSsboe(trade.TimeUtc);
            int usecs = RithmicSimulation.ToUsecs(trade.TimeUtc);
            if (startNew)
            {
                if (_current != null)
                {
                    completed = Copy(_current);
                }

                _currentBucket = bucket;
                _current = new BarInfo
                {
                    Context = _context,
                    Exchange = _exchange,
                    Symbol = _symbol,
                    Type = _type,
                    OpenPrice = trade.Price,
                    HighPrice = trade.Price,
                    LowPrice = trade.Price,
                    ClosePrice = trade.Price,
                    Volume = trade.Size,
                    NumTrades = 1
                };
                SetTimes(_current, bucket, ssboe, usecs, first: true);
            }
            else
            {
                _current.HighPrice = Math.Max(_current.HighPrice, trade.Price);
                _current.LowPrice = Math.Min(_current.LowPrice, trade.Price);
                _current.ClosePrice = trade.Price;
                _current.Volume += trade.Size;
                _current.NumTrades++;
                SetTimes(_current, bucket, ssboe, usecs, first: false);
            }

            return Copy(_current);
        }

        private long BucketOf(DateTime timeUtc)
        {
            long ssboe = RithmicSimulation.ToSsboe(timeUtc);
            switch (_type)
            {
                case BarType.BarTypeSecond:
                    return FloorTo(ssboe, _size);
                case BarType.BarTypeMinute:
                    return FloorTo(ssboe, _size * 60L);
                case BarType.BarTypeDaily:
                    return FloorTo(ssboe, 86400);
                case BarType.BarTypeWeekly:
                    DateTime day = timeUtc.Date;
                    int sinceMonday = ((int)day.DayOfWeek + 6) % 7;
                    return RithmicSimulation.ToSsboe(DateTime.SpecifyKind(day.AddDays(-sinceMonday), DateTimeKind.Utc));
                default:
                    return 0;
            }
        }

        private void SetTimes(BarInfo bar, long bucket, int ssboe, int usecs, bool first)
        {
            switch (_type)
            {
                case BarType.BarTypeSecond:
                    bar.StartSsboe = (int)bucket;
                    bar.EndSsboe = (int)(bucket + _size);
                    break;
                case BarType.BarTypeMinute:
                    bar.StartSsboe = (int)bucket;
                    bar.EndSsboe = (int)(bucket + _size * 60L);
                    break;
                case BarType.BarTypeDaily:
                    bar.StartSsboe = (int)bucket;
                    bar.EndSsboe = (int)(bucket + 86400);
                    bar.SpecifiedDate = DateTime.UnixEpoch.AddSeconds(bucket).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case BarType.BarTypeWeekly:
                    bar.StartSsboe = (int)bucket;
                    bar.EndSsboe = (int)(bucket + 7 * 86400);
                    bar.SpecifiedDate = DateTime.UnixEpoch.AddSeconds(bucket).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    break;
                default:
                    if (first)
                    {
                        bar.StartSsboe = ssboe;
                        bar.StartUsecs = usecs;
                    }
                    bar.EndSsboe = ssboe;
                    bar.EndUsecs = usecs;
                    break;
            }
        }

        private static long FloorTo(long value, long step)
        {
            return value - (((value % step) + step) % step);
        }

        private static BarInfo Copy(BarInfo bar)
        {
            return new BarInfo
            {
                Context = bar.Context,
                Exchange = bar.Exchange,
                Symbol = bar.Symbol,
                Type = bar.Type,
                SpecifiedDate = bar.SpecifiedDate,
                OpenPrice = bar.OpenPrice,
                HighPrice = bar.HighPrice,
                LowPrice = bar.LowPrice,
                ClosePrice = bar.ClosePrice,
                Volume = bar.Volume,
                NumTrades = bar.NumTrades,
                StartSsboe = bar.StartSsboe,
                StartUsecs = bar.StartUsecs,
                EndSsboe = bar.EndSsboe,
                EndUsecs = bar.EndUsecs
            };
        }
    }
}
