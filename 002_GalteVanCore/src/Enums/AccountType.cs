/*
 * Lists account kinds, each with Description display text; LocalPaper's text differs from its
 * member name.
 */
using System.ComponentModel;
namespace GalteVan.Core.Enums;

public enum AccountType
{
    [Description("Hyperion Sim")]
    LocalPaper,

    [Description("Server paper")]
    ServerPaper,

    [Description("Broker")]
    Broker,
    [Description("Playback")]
    Playback
}
