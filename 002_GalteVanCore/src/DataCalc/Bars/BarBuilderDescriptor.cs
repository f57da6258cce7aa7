/*
 * Describes one selectable bar type for lists and lookups: a selection key, display text, the bar
 * type with its custom name when it has one, the builder class and that builder's metadata. The
 * metadata defaults apply to any property an initializer leaves unset.
 */
using System;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Bars
{
    public sealed class BarBuilderDescriptor
    {
        public string Key { get; init; }

        public string DisplayName { get; init; }

        public string Description { get; init; }

        public BarType BarType { get; init; }

        public string? CustomBarTypeName { get; init; }

        /// <summary>
        /// True only for BarType.Custom; built-in descriptors never set CustomBarTypeName.
        /// </summary>
        public bool IsCustom => BarType == BarType.Custom;

        public Type? BuilderType { get; init; }

        public BarBuilderMetadata Metadata { get; init; }

        /// <summary>
        /// Falls back to the type name when no display name is set, so a list never shows blank
        /// text.
        /// </summary>
        public override string ToString()
        {
            return !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : base.ToString();
        }
    }

    public sealed class BarBuilderMetadata
    {
        public DataSeriesType BuiltFrom { get; init; }

        public BarSourceRequirement SourceRequirement { get; init; }

        public bool IsTimeBased { get; init; }

        public bool IsIntraday { get; init; } = true;

        public bool SupportsRemoveLastBar { get; init; }

        public int DefaultDaysToLoad { get; init; } = 5;

        public string DefaultChartStyle { get; init; } = "Candlestick";

        public int DefaultDataSeriesValue { get; init; } = 1;

        public bool UsesDataSeriesValueAsBarValue { get; init; }
    }
}
