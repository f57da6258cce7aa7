using System;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataProviders.Interfaces;

/// <summary>
/// Declares order operations that are truthful for the target provider and instrument.
/// </summary>
[Flags]
public enum OrderOperationSupport
{
    /// <summary>
    /// Bit flags combined with |; None is 0, and CancelAndReplace is 1 &lt;&lt; 8, which is 256.
    /// </summary>
    None = 0,
    Submit = 1 << 0,
    Cancel = 1 << 1,
    ChangeQuantity = 1 << 2,
    ChangeLimitPrice = 1 << 3,
    ChangeStopPrice = 1 << 4,
    NativeOco = 1 << 5,
    NativeBracket = 1 << 6,
    ReconcileByClientOrderId = 1 << 7,
    CancelAndReplace = 1 << 8,
}

/// <summary>
/// Expected failure semantics for a routing operation.
/// </summary>
public enum OrderRoutingFailureDisposition
{
    /// <summary>
    /// DefinitiveFailure is 0, so an unset disposition never reads as SafeToRetry.
    /// </summary>
    DefinitiveFailure,
    SafeToRetry,
    OutcomeUnknown,
}

public interface IOrderRoutingCapabilities
{
    /// <summary>
    /// Asked per order, so support can differ by instrument for the same provider.
    /// </summary>
    OrderOperationSupport GetOrderOperationSupport(Order order);
}
