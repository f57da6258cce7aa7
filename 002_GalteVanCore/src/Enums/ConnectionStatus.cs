/*
 * Connection states with Description text; the default 0 is Connected, not Disconnected.
 */
using System.ComponentModel;
namespace GalteVan.Core.Enums;

public enum ConnectionStatus
{
    [Description("Connected")]
    Connected,

    [Description("Disconnected")]
    Disconnected,

    [Description("Connecting")]
    Connecting
}
