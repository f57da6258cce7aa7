/*
 * Holds one economic calendar entry as plain settable fields, and composes a Key that identifies
 * it.
 */
using System.Net.Http;
using System.Text.Json;

namespace GalteVan.Core.Services;

public sealed class EconomicNewsEvent
{
    public int Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Country { get; set; } = string.Empty;

    public string Impact { get; set; } = string.Empty;

    public int ImpactValue { get; set; }

    public System.DateTime EventTimeLocal { get; set; }

    public string Forecast { get; set; } = string.Empty;

    public string Previous { get; set; } = string.Empty;

    /// <summary>
    /// Round-trip "O" time format, then country, title and Id, joined with '|'.
    /// </summary>
    public string Key => $"{EventTimeLocal:O}|{Country}|{Title}|{Id}";
}
