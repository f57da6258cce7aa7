// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System.Globalization;

namespace com.dxfeed.api.candle
{
    /// <summary>
    /// The attributes a candle symbol is made of. The DEFAULT ones add nothing to the symbol's
    /// text; a period shows as "{=5m}", or "{=t}" for a period of 1.
    /// </summary>
    public static class CandleSymbolAttributes
    {
        public static class Exchange
        {
            /// <summary>
            /// The composite of all exchanges.
            /// </summary>
            public static readonly ICandleSymbolAttribute DEFAULT = new DefaultAttribute("exchange");
        }

        public static class Period
        {
            public static ICandleSymbolAttribute NewPeriod(double value, CandleType type)
            {
                return new PeriodAttribute(value, type);
            }
        }

        public static class Price
        {
            /// <summary>
            /// Candles from last trade prices.
            /// </summary>
            public static readonly ICandleSymbolAttribute DEFAULT = new DefaultAttribute("price");
        }

        public static class Session
        {
            /// <summary>
            /// Candles over any session, regular or extended.
            /// </summary>
            public static readonly ICandleSymbolAttribute DEFAULT = new DefaultAttribute("session");
        }

        public static class Alignment
        {
            /// <summary>
            /// Candles aligned to midnight.
            /// </summary>
            public static readonly ICandleSymbolAttribute DEFAULT = new DefaultAttribute("alignment");
        }

        public static class PriceLevel
        {
            /// <summary>
            /// No price level.
            /// </summary>
            public static readonly ICandleSymbolAttribute DEFAULT = new DefaultAttribute("pricelevel");
        }

        internal sealed class DefaultAttribute : ICandleSymbolAttribute
        {
            public DefaultAttribute(string kind)
            {
                Kind = kind;
            }

            public string Kind { get; }
        }

        internal sealed class PeriodAttribute : ICandleSymbolAttribute
        {
            public PeriodAttribute(double value, CandleType type)
            {
                Value = value;
                Type = type;
            }

            public double Value { get; }
            public CandleType Type { get; }

            public override string ToString()
            {
                return Value == 1d
                    ? Type.ToString()
                    : Value.ToString(CultureInfo.InvariantCulture) + Type;
            }
        }
    }
}
