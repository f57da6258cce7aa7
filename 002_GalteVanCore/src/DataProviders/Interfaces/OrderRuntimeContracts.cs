
/*
 * Carries the data for checking with a provider what happened to a client order, plus the
 * exception raised when routing an order fails. A reconciliation request names the order and
 * operation. The result reports the provider's status and, through IsConclusive, whether that
 * status comes with enough identifiers to act on. OrderRoutingException normalises a gateway
 * command id and action into reconciliation fields and says whether a retry is allowed or the
 * outcome is unknown.
 */
using System;

namespace GalteVan.Core.DataProviders.Interfaces;

public sealed class ClientOrderReconciliationRequest
{
    public string ClientOrderId { get; init; }
    public string CommandId { get; init; }
    /// <summary>
    /// Defaults to upper-case SUBMIT, the same form OrderRoutingException gives a gateway action.
    /// </summary>
    public string OperationKind { get; init; } = "SUBMIT";
    public string Symbol { get; init; }
    public string ProviderScopeKey { get; init; }
    public bool IsStopOrder { get; init; }
}

public sealed class ClientOrderReconciliationResult
{
    public ClientOrderReconciliationStatus Status { get; init; }
    public string ProviderOrderId { get; init; }
    public string ClientOrderId { get; init; }
    public string CommandId { get; init; }
    public string OperationKind { get; init; }
    public string AuthoritativeProofId { get; init; }
    public double FilledQuantity { get; init; }
    public double AverageFillPrice { get; init; }
    public DateTimeOffset? ProviderUpdatedAt { get; init; }
    public string Detail { get; init; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as (Rejected with ClientOrderId and
    /// AuthoritativeProofId) or (Accepted, PartiallyFilled, Filled, Cancelled or Expired with
    /// ProviderOrderId and ClientOrderId). For example, Filled with ProviderOrderId "42" but a
    /// blank ClientOrderId is not conclusive, and Unresolved never is.
    /// </summary>
    public bool IsConclusive =>
        Status == ClientOrderReconciliationStatus.Rejected &&
        !string.IsNullOrWhiteSpace(ClientOrderId) &&
        !string.IsNullOrWhiteSpace(AuthoritativeProofId) ||
        Status is ClientOrderReconciliationStatus.Accepted
            or ClientOrderReconciliationStatus.PartiallyFilled
            or ClientOrderReconciliationStatus.Filled
            or ClientOrderReconciliationStatus.Cancelled
            or ClientOrderReconciliationStatus.Expired &&
        !string.IsNullOrWhiteSpace(ProviderOrderId) &&
        !string.IsNullOrWhiteSpace(ClientOrderId);

    /// <summary>
    /// Every id is left blank, so the result is never conclusive.
    /// </summary>
    public static ClientOrderReconciliationResult Unresolved(string detail = null) => new()
    {
        Status = ClientOrderReconciliationStatus.Unresolved,
        Detail = detail
    };
}

public sealed class OrderRoutingException : Exception
{
    public OrderRoutingException(string message, OrderRoutingFailureDisposition disposition,
        string providerCode = null, Exception innerException = null,
        string gatewayCommandId = null, string gatewayAction = null) : base(message, innerException)
    {
        Disposition = disposition;
        ProviderCode = providerCode;
        // A blank or whitespace-only id becomes null rather than empty; any other id loses its
        // surrounding spaces.
        ReconciliationCommandId = string.IsNullOrWhiteSpace(gatewayCommandId) ? null : gatewayCommandId.Trim();
        // For example, " submit " becomes "SUBMIT", and a blank action becomes null.
        ReconciliationOperationKind = string.IsNullOrWhiteSpace(gatewayAction)
            ? null
            : gatewayAction.Trim().ToUpperInvariant();
    }

    public OrderRoutingFailureDisposition Disposition { get; }
    public string ProviderCode { get; }
    public string ReconciliationCommandId { get; }
    public string ReconciliationOperationKind { get; }
    /// <summary>
    /// Both flags are false for any disposition other than these two.
    /// </summary>
    public bool IsSafeToRetry => Disposition == OrderRoutingFailureDisposition.SafeToRetry;
    public bool IsOutcomeUnknown => Disposition == OrderRoutingFailureDisposition.OutcomeUnknown;
}
