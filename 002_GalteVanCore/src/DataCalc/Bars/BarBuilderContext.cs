/*
 * Holds the settings a bar builder gets on reset: the data series parameters and a tick size
 * worked out from the instrument's price increment text once, in the constructor. BarSeriesBuilder
 * creates one per build and passes it to the builder's Reset.
 */
using System;
using System.Globalization;
using System.Linq;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Bars
{
    public sealed class BarBuilderContext
    {
        public BarBuilderContext(DataSeriesParams dataSeriesParams)
        {
            DataSeriesParams = dataSeriesParams;
            TickSize = ResolveTickSize(dataSeriesParams);
        }

        public DataSeriesParams DataSeriesParams { get; }

        public double TickSize { get; }

        /// <summary>
        /// Accepts a comma as the decimal mark, so "0,25" becomes "0.25" and parses to 0.25 under
        /// the invariant culture. Null parameters, a missing instrument, blank text, unparseable
        /// text or a value of zero or less all give 0.01.
        /// </summary>
        public static double ResolveTickSize(DataSeriesParams dataSeriesParams)
        {
            var priceIncrements = dataSeriesParams?.Instrument?.PriceIncrements;

            if (!string.IsNullOrWhiteSpace(priceIncrements))
            {
                priceIncrements = priceIncrements.Replace(',', '.');

                if (double.TryParse(
                        priceIncrements,
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out var parsed) &&
                    parsed > 0)
                    return parsed;
            }

            return 0.01; // fallback
        }
    }
}
