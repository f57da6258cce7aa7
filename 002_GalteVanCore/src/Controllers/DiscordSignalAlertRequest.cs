using System;

namespace GalteVan.Core.Controllers;

/// <summary>
/// Trigger/payload describing a signal alert to be sent to Discord.
/// </summary>
public sealed class DiscordSignalAlertRequest
{
    public string Instrument { get; set; }
    public string TimeFrame { get; set; }
    public string Direction { get; set; }
    /// <summary>
    /// Nullable, so an alert can be built with no price; readers must handle the missing value.
    /// </summary>
    public double? Price { get; set; }
    public DateTime SignalTime { get; set; }
    /// <summary>
    /// Set independently of SignalTime; nothing here ties the two together.
    /// </summary>
    public DateTime FooterTime { get; set; }
    public string SourceName { get; set; }
    public string DataProvider { get; set; }
    public string VolumeText { get; set; }
    public string KeyLevelsText { get; set; }

    /// <summary>The strategy's technical analysis text.</summary>
    public string TechnicalAnalysisText { get; set; }

    /// <summary>
    /// Captured screenshot bytes (PNG) of the alerting chart.
    /// </summary>
    public byte[] ChartScreenshotPng { get; set; }

    /// <summary>The chart the alert fired on.</summary>
    public GalteVan.Chart.Classes.Chart Chart { get; set; }

    public bool IsManualTest { get; set; }

    public int AlertGeneration { get; set; }
}
