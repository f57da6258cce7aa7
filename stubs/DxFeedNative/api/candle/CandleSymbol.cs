// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;

namespace com.dxfeed.api.candle
{
    /// <summary>
    /// A symbol with candle attributes, for example "AAPL{=t}" for one-tick candles of AAPL. Two
    /// candle symbols are equal when their text is.
    /// </summary>
    public sealed class CandleSymbol
    {
        private readonly string _text;

        private CandleSymbol(string baseSymbol, CandleSymbolAttributes.PeriodAttribute period)
        {
            BaseSymbol = baseSymbol;
            _text = period == null ? baseSymbol : baseSymbol + "{=" + period + "}";
        }

        /// <summary>
        /// The symbol without attributes, for example "AAPL".
        /// </summary>
        public string BaseSymbol { get; }

        /// <summary>
        /// Makes a candle symbol from a symbol (any "{...}" part it has is dropped) and attributes;
        /// of several periods the last one counts.
        /// </summary>
        public static CandleSymbol ValueOf(string symbol, ICandleSymbolAttribute attribute,
            params ICandleSymbolAttribute[] attributes)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                throw new ArgumentException("A candle symbol needs a symbol.", nameof(symbol));
            }

            var brace = symbol.IndexOf('{');
            var baseSymbol = (brace >= 0 ? symbol[..brace] : symbol).Trim();

            CandleSymbolAttributes.PeriodAttribute period = attribute as CandleSymbolAttributes.PeriodAttribute;
            foreach (var other in attributes ?? [])
            {
                if (other is CandleSymbolAttributes.PeriodAttribute otherPeriod)
                {
                    period = otherPeriod;
                }
            }

            return new CandleSymbol(baseSymbol, period);
        }

        public override string ToString()
        {
            return _text;
        }

        public override bool Equals(object obj)
        {
            return obj is CandleSymbol other && string.Equals(_text, other._text, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(_text);
        }
    }
}
