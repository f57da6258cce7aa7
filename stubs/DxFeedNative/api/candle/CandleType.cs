// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;
using System.Linq;

namespace com.dxfeed.api.candle
{
    /// <summary>
    /// The unit of a candle period: tick, second, minute, hour, day, week, month, option
    /// expiration, year, volume, price, price momentum or price renko.
    /// </summary>
    public sealed class CandleType
    {
        private static readonly CandleType[] Types =
        [
            new("TICK", "t"),
            new("SECOND", "s"),
            new("MINUTE", "m"),
            new("HOUR", "h"),
            new("DAY", "d"),
            new("WEEK", "w"),
            new("MONTH", "mo"),
            new("OPTEXP", "o"),
            new("YEAR", "y"),
            new("VOLUME", "v"),
            new("PRICE", "p"),
            new("PRICE_MOMENTUM", "pm"),
            new("PRICE_RENKO", "pr")
        ];

        private CandleType(string name, string code)
        {
            Name = name;
            Code = code;
        }

        internal string Name { get; }
        internal string Code { get; }

        /// <summary>
        /// Reads a type from its code ("t", "s", "m", "h", "d", "w", "mo", "o", "y", "v", "p", "pm",
        /// "pr") or its name ("tick", "minute", ...; a trailing "s" is allowed), ignoring case.
        /// Throws ArgumentException for anything else.
        /// </summary>
        public static CandleType Parse(string s)
        {
            var text = (s ?? "").Trim();
            var type = Types.FirstOrDefault(x => string.Equals(x.Code, text, StringComparison.OrdinalIgnoreCase)) ??
                       Types.FirstOrDefault(x => string.Equals(x.Name, text, StringComparison.OrdinalIgnoreCase) ||
                                                 string.Equals(x.Name + "S", text, StringComparison.OrdinalIgnoreCase));
            return type ?? throw new ArgumentException($"Unknown candle type: '{s}'.", nameof(s));
        }

        public override string ToString()
        {
            return Code;
        }
    }
}
