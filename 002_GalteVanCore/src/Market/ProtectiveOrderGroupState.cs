/*
 * States of a protective order group; PendingSubmission is the default 0.
 */
namespace GalteVan.Core.Market;

public enum ProtectiveOrderGroupState
{
    PendingSubmission,
    Working,
    PartiallyFilled,
    Completed,
    CancelPending,
    Cancelled,
    Rejected,
    OutcomeUnknown
}
