/*
 * Finds the instrument a data-series parameter object needs, reusing the one it already holds when
 * possible and otherwise looking up its symbol through the session. Both public overloads pass
 * their symbol, current instrument and a setter lambda to the private core.
 */
using GalteVan.Core.Classes;
using GalteVan.Model.Model;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.ViewModels.DataSeries
{
    public static class DataSeriesInstrumentResolver
    {
        public static Task<Instrument> ResolveRequiredAsync(
            DataSeriesParamsViewModel parameters,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            return ResolveRequiredAsync(
                parameters.Symbol,
                parameters.Instrument,
                instrument => parameters.Instrument = instrument,
                cancellationToken);
        }

        public static Task<Instrument> ResolveRequiredAsync(
            DataSeriesParamsEmpty parameters,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            return ResolveRequiredAsync(
                parameters.Symbol,
                parameters.Instrument,
                instrument => parameters.Instrument = instrument,
                cancellationToken);
        }

        private static async Task<Instrument> ResolveRequiredAsync(
            string symbol,
            Instrument? currentInstrument,
            Action<Instrument> assignInstrument,
            CancellationToken cancellationToken)
        {
            // A null symbol becomes empty and padding is trimmed, so " aapl " is compared as
            // "aapl".
            var requestedSymbol = symbol?.Trim() ?? string.Empty;
            // The held instrument is reused without a lookup when no symbol is given or its symbol
            // matches ignoring case: a held "AAPL" satisfies a request for "aapl".
            if (currentInstrument != null
                && (string.IsNullOrWhiteSpace(requestedSymbol)
                    || string.Equals(currentInstrument.Symbol, requestedSymbol, StringComparison.OrdinalIgnoreCase)))
            {
                return currentInstrument;
            }

            if (string.IsNullOrWhiteSpace(requestedSymbol))
            {
                throw new InvalidOperationException("The data-series preset does not specify an instrument.");
            }

            // A null result throws, so the parameters are left unchanged when a lookup fails.
            var resolvedInstrument = await Session.Instance.GetInstrument(requestedSymbol, cancellationToken);
            if (resolvedInstrument == null)
            {
                throw new InvalidOperationException($"Instrument '{requestedSymbol}' is not available for the selected connection.");
            }

            // Writing the result back lets a later call with the same symbol take the reuse path.
            assignInstrument(resolvedInstrument);
            return resolvedInstrument;
        }
    }
}
