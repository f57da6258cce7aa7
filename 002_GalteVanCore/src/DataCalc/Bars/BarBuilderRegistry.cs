/*
 * Maps a bar type selection to a new bar builder instance and lists every selectable type as
 * descriptors. Built-in types come from a fixed factory table. Custom types are found by
 * reflection in assemblies, keyed case-insensitively by name, and kept in two dictionaries guarded
 * by one lock. BuildersChanged lets listeners refresh after custom types are added or cleared.
 * Selection keys turn a bar type plus optional custom name into one string and back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalteVan.Core.DataCalc.Bars.Builders;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Bars
{
    public static class BarBuilderRegistry
    {
        /// <summary>
        /// Raised with a null sender, outside the lock, after custom registrations are added or
        /// cleared.
        /// </summary>
        public static event EventHandler? BuildersChanged;

        /// <summary>
        /// Each factory returns a new builder, so callers never share builder state. The table is
        /// never changed after initialization, which is why reads from it take no lock.
        /// </summary>
        private static readonly IReadOnlyDictionary<BarType, Func<IBarBuilder>> BuiltInFactories =
            new Dictionary<BarType, Func<IBarBuilder>>
            {
                [BarType.Time] = () => new TimeBarBuilder(),
                [BarType.HeikenAshi] = () => new HeikenAshiBarBuilder(),
                [BarType.UniRenko] = () => new UniRenkoBarBuilder(),
                [BarType.Range] = () => new RangeBarBuilder(),
                [BarType.Volume] = () => new VolumeBarBuilder(),
                [BarType.ClassicRenko] = () => new ClassicRenkoBarBuilder(),
                [BarType.RENRITRORenko] = () => new RENRITRORenkoBarBuilder()
            };

        /// <summary>
        /// Keyed by custom bar type name, ignoring case; registering a name again replaces the
        /// earlier entry.
        /// </summary>
        private static readonly Dictionary<string, Func<IBarBuilder>> CustomFactories =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Kept in step with CustomFactories: both are written and cleared together under SyncRoot.
        /// </summary>
        private static readonly Dictionary<string, BarBuilderDescriptor> CustomDescriptors =
            new(StringComparer.OrdinalIgnoreCase);

        private static readonly object SyncRoot = new();

        private const string BuiltInKeyPrefix = "builtin:";
        private const string CustomKeyPrefix = "custom:";

        /// <summary>
        /// Throws NotSupportedException for any bar type not in the built-in table, BarType.Custom
        /// included.
        /// </summary>
        public static IBarBuilder Create(BarType barType)
        {
            if (BuiltInFactories.TryGetValue(barType, out var factory))
                return factory();

            throw new NotSupportedException(
                $"Bar type '{barType}' is not supported by the bar builder engine.");
        }

        /// <summary>
        /// Null parameters give a time builder. A tick series whose custom name is one of the tick
        /// bar spellings also gets the time builder, which forwards each tick as its own bar. Other
        /// non-custom types go to the built-in table; a blank custom name or an unregistered one
        /// throws NotSupportedException.
        /// </summary>
        public static IBarBuilder Create(DataSeriesParams dataSeriesParams)
        {
            if (dataSeriesParams == null)
                return Create(BarType.Time);

            if (dataSeriesParams.DataSeriesType == DataSeriesType.Tick &&
                dataSeriesParams.BarType == BarType.Custom &&
                IsNativeTickBarsCustomName(dataSeriesParams.CustomBarTypeName))
            {
                return Create(BarType.Time);
            }

            if (dataSeriesParams.BarType != BarType.Custom)
            {
                return Create(dataSeriesParams.BarType);
            }

            var customName = dataSeriesParams.CustomBarTypeName;

            if (string.IsNullOrWhiteSpace(customName))
                throw new NotSupportedException(
                    "No custom bar type is selected.");

            lock (SyncRoot)
            {
                if (CustomFactories.TryGetValue(customName, out var factory))
                    return factory();
            }

            throw new NotSupportedException(
                $"Custom bar type '{customName}' is not registered.");
        }

        /// <summary>
        /// Raises BuildersChanged even when nothing was registered.
        /// </summary>
        public static void ClearCustomBuilders()
        {
            lock (SyncRoot)
            {
                CustomFactories.Clear();
                CustomDescriptors.Clear();
            }

            BuildersChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Registers every qualifying type in the assembly without raising the event per type, then
        /// raises it once if at least one type was registered. A null assembly does nothing.
        /// </summary>
        public static void RegisterCustomBuilders(Assembly assembly)
        {
            if (assembly == null)
                return;

            var changed = false;

            foreach (var type in assembly.GetTypes())
            {
                if (!IsCustomBuilderType(type))
                    continue;

                changed |= RegisterCustomBuilder(type, raiseChanged: false);
            }

            if (changed)
                BuildersChanged?.Invoke(null, EventArgs.Empty);
        }

        public static bool RegisterCustomBuilder(Type type)
        {
            var changed = RegisterCustomBuilder(type, raiseChanged: true);

            if (changed)
                BuildersChanged?.Invoke(null, EventArgs.Empty);

            return changed;
        }

        /// <summary>
        /// Builds a new list on each call: the built-in types in this fixed order, then the custom
        /// ones sorted by display name. Building each built-in descriptor creates a builder
        /// instance to read its type and metadata.
        /// </summary>
        public static IReadOnlyList<BarBuilderDescriptor> GetDescriptors()
        {
            var descriptors = new List<BarBuilderDescriptor>
            {
                CreateBuiltInDescriptor(BarType.Time, "Time"),
                CreateBuiltInDescriptor(BarType.HeikenAshi, "Heiken Ashi"),
                CreateBuiltInDescriptor(BarType.UniRenko, "UniRenko"),
                CreateBuiltInDescriptor(BarType.Range, "Range"),
                CreateBuiltInDescriptor(BarType.Volume, "Volume"),
                CreateBuiltInDescriptor(BarType.ClassicRenko, "Classic Renko"),
                CreateBuiltInDescriptor(BarType.RENRITRORenko, "RENRITRO Renko")
            };

            lock (SyncRoot)
            {
                descriptors.AddRange(CustomDescriptors.Values
                    .OrderBy(descriptor => descriptor.DisplayName));
            }

            return descriptors;
        }

        /// <summary>
        /// Matches either a tick bar custom name or the display name "Tick Bars", ignoring case;
        /// non-custom or null descriptors give false.
        /// </summary>
        public static bool IsNativeTickBarsDescriptor(BarBuilderDescriptor? descriptor)
        {
            return descriptor?.BarType == BarType.Custom &&
                   (IsNativeTickBarsCustomName(descriptor.CustomBarTypeName) ||
                    string.Equals(descriptor.DisplayName, "Tick Bars", StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsNativeTickBarsCustomName(string? customBarTypeName)
        {
            if (string.IsNullOrWhiteSpace(customBarTypeName))
                return false;

            // Keeps only letters and digits, so "Tick Bars", "tick_bars_type" and "Tick-Bar Type"
            // reduce to "TickBars", "tickbarstype" and "TickBarType", and each then matches one of
            // the names below.
            var normalized = new string(customBarTypeName.Where(char.IsLetterOrDigit).ToArray());

            return string.Equals(normalized, "TickBarsType", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "TickBarType", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "TickBars", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null parameters give the Time descriptor and built-in types give the first descriptor of
        /// that type. A custom type gives its registered descriptor, or null when the name is blank
        /// or unknown; the tick bar special case in Create is not applied here.
        /// </summary>
        public static BarBuilderDescriptor? FindDescriptor(DataSeriesParams? dataSeriesParams)
        {
            if (dataSeriesParams == null)
                return GetDescriptors().FirstOrDefault(descriptor => descriptor.BarType == BarType.Time);

            if (dataSeriesParams.BarType != BarType.Custom)
            {
                return GetDescriptors()
                    .FirstOrDefault(descriptor => descriptor.BarType == dataSeriesParams.BarType);
            }

            lock (SyncRoot)
            {
                if (!string.IsNullOrWhiteSpace(dataSeriesParams.CustomBarTypeName) &&
                    CustomDescriptors.TryGetValue(dataSeriesParams.CustomBarTypeName, out var descriptor))
                {
                    return descriptor;
                }
            }

            return null;
        }

        /// <summary>
        /// BarType.Range gives "builtin:Range" and a custom name "MyBars" gives "custom:MyBars"; a
        /// null custom name gives just "custom:".
        /// </summary>
        public static string GetSelectionKey(BarType barType, string? customBarTypeName = null)
        {
            return barType == BarType.Custom
                ? CustomKeyPrefix + (customBarTypeName ?? string.Empty)
                : BuiltInKeyPrefix + barType;
        }

        /// <summary>
        /// On any failure the outputs are left as BarType.Time and null.
        /// </summary>
        public static bool TryParseSelectionKey(
            string? key,
            out BarType barType,
            out string? customBarTypeName)
        {
            barType = BarType.Time;
            customBarTypeName = null;

            if (string.IsNullOrWhiteSpace(key))
                return false;

            if (key.StartsWith(CustomKeyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // The name keeps whatever follows the prefix; "custom:" alone leaves an empty name
                // and returns false.
                customBarTypeName = key[CustomKeyPrefix.Length..];
                barType = BarType.Custom;
                return !string.IsNullOrWhiteSpace(customBarTypeName);
            }

            if (key.StartsWith(BuiltInKeyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A "builtin:" key may not name Custom, so "builtin:Custom" returns false.
                return Enum.TryParse(key[BuiltInKeyPrefix.Length..], out barType) &&
                       barType != BarType.Custom;
            }

            // A key without either prefix is parsed as a plain enum name, and here Custom is
            // accepted.
            return Enum.TryParse(key, out barType);
        }

        /// <summary>
        /// Returns false when the type does not qualify or its instance is not a bar builder, and
        /// true after storing it.
        /// </summary>
        private static bool RegisterCustomBuilder(Type type, bool raiseChanged)
        {
            if (!IsCustomBuilderType(type))
                return false;

            // This instance is only read for names and metadata; each later Create call builds a
            // new one through the stored factory.
            if (Activator.CreateInstance(type) is not IBarBuilder instance)
                return false;

            // Names, display text and description come from BarTypeBase when the builder derives
            // from it; otherwise the class name serves as both name and display name and the
            // description is empty.
            var legacyBase = instance as BarTypeBase;

            var name = legacyBase?.Name;

            if (string.IsNullOrWhiteSpace(name))
                name = type.Name;

            var displayName = legacyBase?.DisplayName;

            if (string.IsNullOrWhiteSpace(displayName))
                displayName = name;

            var descriptor = new BarBuilderDescriptor
            {
                Key = GetSelectionKey(BarType.Custom, name),
                DisplayName = displayName,
                Description = legacyBase?.Description ?? string.Empty,
                BarType = BarType.Custom,
                CustomBarTypeName = name,
                BuilderType = type,
                Metadata = instance.Metadata
            };

            lock (SyncRoot)
            {
                CustomFactories[name] = () =>
                    (IBarBuilder)Activator.CreateInstance(type)!;
                CustomDescriptors[name] = descriptor;
            }

            if (raiseChanged)
                BuildersChanged?.Invoke(null, EventArgs.Empty);

            return true;
        }

        /// <summary>
        /// Accepts only non-abstract types with a public parameterless constructor that implement
        /// IBarBuilder, and rejects the built-in builder classes listed here.
        /// </summary>
        private static bool IsCustomBuilderType(Type? type)
        {
            return type != null &&
                   !type.IsAbstract &&
                   type.GetConstructor(Type.EmptyTypes) != null &&
                   typeof(IBarBuilder).IsAssignableFrom(type) &&
                   type != typeof(TimeBarBuilder) &&
                   type != typeof(HeikenAshiBarBuilder) &&
                   type != typeof(UniRenkoBarBuilder) &&
                   type != typeof(RENRITRORenkoBarBuilder);
        }

        /// <summary>
        /// Built-in descriptors have no description and no custom name.
        /// </summary>
        private static BarBuilderDescriptor CreateBuiltInDescriptor(BarType barType, string displayName)
        {
            var instance = Create(barType);

            return new BarBuilderDescriptor
            {
                Key = GetSelectionKey(barType),
                DisplayName = displayName,
                BarType = barType,
                BuilderType = instance.GetType(),
                Metadata = instance.Metadata
            };
        }
    }
}
