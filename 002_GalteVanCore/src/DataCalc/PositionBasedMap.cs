using System.Collections.Generic;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// A value per bar position, set only where a script sets one (a bar colour, say). The indexer
    /// counts bars ago from the context's current bar; GetValueAt takes the position from the
    /// oldest bar. Positions never set read as default.
    /// </summary>
    public class PositionBasedMap<T>
    {
        private readonly Dictionary<int, T> _values = new Dictionary<int, T>();

        public PositionBasedMap(DataCalcContext dataCalcContext)
        {
            DataCalcContext = dataCalcContext;
        }

        protected DataCalcContext DataCalcContext { get; }

        public T this[int barsAgo]
        {
            get => GetValueAt(ToPosition(barsAgo));
            set => _values[ToPosition(barsAgo)] = value;
        }

        public int Count => _values.Count;

        public T GetValueAt(int position) =>
            _values.TryGetValue(position, out var value) ? value : default;

        public bool Contains(int position) => _values.ContainsKey(position);

        public void Clear() => _values.Clear();

        private int ToPosition(int barsAgo) => (DataCalcContext?.CurrentBar ?? 0) - 1 - barsAgo;
    }
}
