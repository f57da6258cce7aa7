// Stand-in for Rithmic R|API+ (com.omnesys.rapi): the three-state field value carried by PnL and
// auto-liquidate updates. Written from the GalteVan Rithmic client's reads.

namespace com.omnesys.rapi
{
    /// <summary>
    /// A field of an update that is either set (Use, with Value), cleared (Clear) or not part of
    /// this update (Ignore). The default value is "not part of this update".
    /// </summary>
    public readonly struct Ignorable<T>
    {
        private Ignorable(T value, bool use, bool clear)
        {
            Value = value;
            Use = use;
            Clear = clear;
        }

        public T Value { get; }
        public bool Use { get; }
        public bool Clear { get; }
        public bool Ignore => !Use && !Clear;

        public static Ignorable<T> Set(T value) => new(value, true, false);
        public static Ignorable<T> Cleared() => new(default!, false, true);

        public override string ToString()
        {
            return Use ? Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
                : Clear ? "(cleared)"
                : "(ignored)";
        }
    }
}
