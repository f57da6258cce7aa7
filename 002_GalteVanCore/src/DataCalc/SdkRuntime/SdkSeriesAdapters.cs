/*
 * Bridges the chart engine's series interface and the SDK's series interface in both directions.
 * SdkSeriesAdapter and SdkFloatSeriesAdapter expose chart series to SDK code, with the latter
 * narrowing double values to float. SdkComputedSeries produces values on demand from delegates,
 * with per-index overrides. SdkPlotProjectionSeries feeds an SDK float series back to chart plots,
 * mirroring indexes against the host's CurrentBar. SdkRuntimeConversions builds SDK ticks from
 * candles and copies parameter-marked properties between instances.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.SDK;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace GalteVan.Core.DataCalc.SdkRuntime;

/// <summary>
/// Reads and writes pass straight through to the wrapped chart series with the same index.
/// </summary>
internal class SdkSeriesAdapter<T> : GalteVan.SDK.ISeries<T>
{
    private readonly GalteVan.Chart.Interfaces.ISeries<T> _source;

    public SdkSeriesAdapter(GalteVan.Chart.Interfaces.ISeries<T> source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public T this[int index]
    {
        get => _source[index];
        set => _source[index] = value;
    }

    public int Count => _source.Count;
}

internal sealed class SdkFloatSeriesAdapter : GalteVan.SDK.ISeries<float>
{
    private readonly GalteVan.Chart.Interfaces.ISeries<double> _source;

    public SdkFloatSeriesAdapter(GalteVan.Chart.Interfaces.ISeries<double> source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public float this[int index]
    {
        // Reads narrow to float and keep only about seven significant digits. Writes widen back to
        // double.
        get => (float)_source[index];
        set => _source[index] = value;
    }

    public int Count => _source.Count;
}

internal sealed class SdkComputedSeries : GalteVan.SDK.ISeries<float>
{
    private readonly Func<int> _count;
    private readonly Func<int, float> _calculate;
    /// <summary>
    /// Assigned values take precedence over calculated ones and stay in place permanently.
    /// </summary>
    private readonly Dictionary<int, float> _overrides = new();

    public SdkComputedSeries(Func<int> count, Func<int, float> calculate)
    {
        _count = count;
        _calculate = calculate;
    }

    public float this[int index]
    {
        // Indexes without an override are recalculated on every read, and nothing is cached.
        // Overrides never change Count.
        get => _overrides.TryGetValue(index, out float value) ? value : _calculate(index);
        set => _overrides[index] = value;
    }

    public int Count => _count();
}

internal sealed class SdkPlotProjectionSeries : GalteVan.Chart.Interfaces.ISeries<double>
{
    private readonly ScriptBase _host;
    private readonly GalteVan.SDK.ISeries<float> _source;

    public SdkPlotProjectionSeries(ScriptBase host, GalteVan.SDK.ISeries<float> source)
    {
        _host = host;
        _source = source;
    }

    public string Name { get; set; }

    public int Count => _source.Count;

    public double this[int key]
    {
        // The indexer passes the key through unchanged, unlike GetValueAt, which mirrors it.
        get => _source[key];
        set => _source[key] = (float)value;
    }

    public double GetValueAt(int index)
    {
        // With CurrentBar 100, chart index 0 maps to SDK index 99. Index 100 or higher gives a
        // negative index and returns 0.
        int sdkIndex = _host.CurrentBar - 1 - index;
        return sdkIndex < 0 ? 0 : _source[sdkIndex];
    }

    public double[] GetRange(int startIndex, int count)
    {
        int actual = Math.Max(0, count);
        // A negative count yields an empty array. startIndex is not clamped, and each element goes
        // through GetValueAt.
        return Enumerable.Range(startIndex, actual)
            .Select(GetValueAt)
            .ToArray();
    }

    /// <summary>
    /// Validity depends only on CurrentBar, not on the source's Count.
    /// </summary>
    public bool IsValidPoint(int index) => index >= 0 && index < _host.CurrentBar;

    public void SetValid(int index)
    {
    }

    public void Clear()
    {
    }

    public void Reset()
    {
    }
}

internal static class SdkRuntimeConversions
{
    public static Tick ToSdkTick(ICandle? tick)
    {
        // A null candle yields a default Tick. Otherwise bid, ask and last are all set from the
        // close C.
        if (tick == null)
            return new Tick();

        return new Tick
        {
            Time = tick.t,
            Bid = (float)tick.C,
            Ask = (float)tick.C,
            Last = (float)tick.C,
            Volume = (float)tick.V
        };
    }

    public static void CopySdkParameters<T>(T source, T target)
    {
        if (source == null || target == null)
            return;

        // Uses the declared type T, so properties that exist only on a derived runtime type are
        // skipped. Only readable, writable public instance properties marked with
        // ParameterAttribute are copied.
        foreach (PropertyInfo property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead
                && property.CanWrite
                && property.GetCustomAttribute<ParameterAttribute>() != null))
        {
            property.SetValue(target, property.GetValue(source));
        }
    }
}
