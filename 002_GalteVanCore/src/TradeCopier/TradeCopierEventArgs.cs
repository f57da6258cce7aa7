/*
 * Event payloads of the copier: a status change with its message, one copy order, and a source
 * order change or cancel that a follower did not get. Each value is fixed at construction.
 */
using System;

namespace GalteVan.Core.TradeCopier;

public class TradeCopierStatusEventArgs : EventArgs
{
    public TradeCopierStatusEventArgs(TradeCopierStatus status, string message)
    {
        Status = status;
        Message = message;
    }

    public TradeCopierStatus Status { get; }

    public string Message { get; }
}

public class CopyOrderEventArgs : EventArgs
{
    public CopyOrderEventArgs(CopyOrder copyOrder)
    {
        CopyOrder = copyOrder;
    }

    public CopyOrder CopyOrder { get; }
}

/// <summary>
/// A mirrored change or cancel of a source order that was not applied to a follower.
/// </summary>
public class WorkingOrderMutationFailedEventArgs : EventArgs
{
    public WorkingOrderMutationFailedEventArgs(string sourceOrderId, string symbol, bool isCancel, string errorMessage)
    {
        SourceOrderId = sourceOrderId;
        Symbol = symbol;
        IsCancel = isCancel;
        ErrorMessage = errorMessage;
    }

    public string SourceOrderId { get; }

    public string Symbol { get; }

    /// <summary>
    /// True when the failed mutation was a cancel, and false for any other mutation kind.
    /// </summary>
    public bool IsCancel { get; }

    public string ErrorMessage { get; }
}
