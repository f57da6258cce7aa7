/*
 * Lifecycle states numbered 0 to 10 in declaration order; Undefined is 0.
 */
namespace GalteVan.Core.Enums;

public enum State
{
    Undefined,
    SetDefaults,
    Configured,
    Historical,
    Finalized,
    Calculated,
    Playback,
    RealTime,
    DataLoaded,
    Transition,
    Terminated
}
