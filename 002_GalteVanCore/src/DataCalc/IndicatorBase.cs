using System.Linq;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// Base of indicators. An indicator is itself a series: it reads as the first double series it
    /// added (its main output), so a script can use EMA(14)[0] and a chart or the Research Lab can
    /// take the indicator where a series is wanted.
    /// </summary>
    public abstract class IndicatorBase : ScriptBase, ISeries<double>
    {
        private Series<double> Value => AddedSeries.OfType<Series<double>>().FirstOrDefault();

        public double this[int barsAgo]
        {
            get => Value?[barsAgo] ?? 0d;
            set
            {
                if (Value != null)
                    Value[barsAgo] = value;
            }
        }

        public int Count => Value?.Count ?? 0;

        string ISeries<double>.Name
        {
            get => Name;
            set => Name = value;
        }

        public double GetValueAt(int index) => Value?.GetValueAt(index) ?? 0d;

        public double[] GetRange(int startIndex, int count) => Value?.GetRange(startIndex, count) ?? new double[0];

        public bool IsValidPoint(int index) => Value?.IsValidPoint(index) ?? false;

        public void SetValid(int index) => Value?.SetValid(index);

        void ISeries<double>.Clear() => Value?.Clear();

        public void Reset() => Value?.Reset();
    }
}
