using System.Runtime.CompilerServices;

// The Core hosts call StrategyBase.AttachRuntime and IndicatorBase.AttachRuntime.
[assembly: InternalsVisibleTo("GalteVan.Core")]
