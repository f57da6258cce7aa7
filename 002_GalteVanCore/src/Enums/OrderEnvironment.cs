/*
 * Order environments with fixed numbers; Unknown is 99 and marked not browsable.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum OrderEnvironment
{
    LocalHistorical = 0,
    Realtime = 1,
    [Browsable(false)]
    Unknown = 99,
}
