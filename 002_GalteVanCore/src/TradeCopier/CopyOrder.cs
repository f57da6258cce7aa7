using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Model.Model;
using GalteVan.Core.Enums;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// Represents an order that needs to be copied from master to follower accounts
/// </summary>
public class CopyOrder
{
    /// <summary>
    /// Unique identifier for this copy operation
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// When the order was captured from master account
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// Name of the master account where order originated
    /// </summary>
    public string? MasterAccountName { get; set; }

    /// <summary>
    /// Tracking identifier unique to the source account. Follower writes and replays
    /// must resolve the order quantity from the source order tracked under this id.
    /// </summary>
    public string? SourceOrderId { get; set; }

    /// <summary>
    /// Distinct provider execution/fill identifier when the source order ID repeats.
    /// </summary>
    public string? SourceExecutionId { get; set; }

    /// <summary>
    /// Stable source operation identity used to derive follower client order IDs and
    /// follower-local OCO identities.
    /// </summary>
    public string? SourceOperationKey { get; set; }

    /// <summary>
    /// Source-instance-scoped owner used only for the primary source order/fill update.
    /// The publishing strategy GUI is never used for follower fan-out.
    /// </summary>
    public string? TargetStrategyOwnerId { get; set; }

    /// <summary>
    /// Marks the original entry that owns managed exit cancellation/adoption. It is never
    /// submitted as an exit from follower broker OCO state.
    /// </summary>
    public string? TargetEnabledStrategyGui { get; set; }

    /// <summary>
    /// Explicitly owned current source quantity used to clamp grouped exit replays without
    /// adopting broker-wide orders on the shared follower account.
    /// </summary>
    public double? TargetMaximumQuantity { get; set; }

    /// <summary>
    /// Instrument object from master account (high-level, tradable)
    /// </summary>
    public Instrument? Instrument { get; set; }

    /// <summary>
    /// Instrument name/full name (e.g., "ES MAR26 (CME)")
    /// Used by provider to find the right instrument
    /// </summary>
    public string? InstrumentName { get; set; }

    /// <summary>
    /// Trading symbol (e.g., "ESH6")
    /// </summary>
    public string Symbol { get; set; }

    /// <summary>
    /// Order action: Buy, Sell, BuyToCover, SellShort
    /// </summary>
    public OrderAction Action { get; set; }

    /// <summary>
    /// Order type: Market, Limit, StopMarket, StopLimit
    /// </summary>
    public OrderType OrderType { get; set; }

    /// <summary>
    /// Order quantity in contracts/milli-ounces
    /// </summary>
    public double Quantity { get; set; }

    /// <summary>
    /// Limit price (if applicable) - in instrument price units (milli-ounces for metals)
    /// </summary>
    public double? LimitPrice { get; set; }

    /// <summary>
    /// Stop price (if applicable) - in instrument price units (milli-ounces for metals)
    /// </summary>
    public double? StopPrice { get; set; }

    /// <summary>
    /// OCO (One-Cancels-Other) group identifier if applicable
    /// </summary>
    public string? Oco { get; set; }

    /// <summary>
    /// Optional signal name from NinjaTrader strategy
    /// </summary>
    public string? SignalName { get; set; }

    /// <summary>
    /// Unique identifier used to keep follower protective exits grouped by entry.
    /// Source and follower workers must derive the same value independently.
    /// </summary>
    public string? ProtectiveOrderGroupId { get; set; }

    /// <summary>
    /// Order comment or note
    /// </summary>
    public string? Comment { get; set; }

    /// <summary>
    /// Time in force: Day, GTC, IOC, FOK
    /// </summary>
    public string? TimeInForce { get; set; }

    /// <summary>
    /// Normalized source venue/account grouping used to copy provider netting positions consistently.
    /// </summary>
    public string? ProviderScopeKey { get; set; }

    /// <summary>
    /// Source broker position key from the netting provider.
    /// </summary>
    public string? ProviderPositionKey { get; set; }

    /// <summary>
    /// Source broker position side from the netting provider.
    /// </summary>
    public string? ProviderPositionSide { get; set; }

    /// <summary>
    /// Source sub-leverage margin mode. Cross/Hidden is eligible for shared follower account/position.
    /// </summary>
    public string? SourceMarginMode { get; set; }

    /// <summary>
    /// Source linear settlement currency. USDT/USDC are considered stablecoins for sharing; inverse/coin-settled stays isolated.
    /// </summary>
    public string? SourceSettlementCurrency { get; set; }

    /// <summary>
    /// Whether the follower should close its local position instead of submitting an execution action.
    /// Used for provider-netted flat events so one-to-one copy does not emit SELL/SELL/SELL.
    /// </summary>
    public bool CloseFollowerPosition { get; set; }

    /// <summary>
    /// Native exchange stop/target ("bracket") tiers from a provider attached-code entry.
    /// Native brackets do not support OCO; each tier lifecycle is mirrored independently
    /// through the protective-order adapter.
    /// </summary>
    public List<BracketExitTier>? NativeBracketTargetTiers { get; set; }

    /// <summary>
    /// Native exchange stop-loss/trailing-stop tiers from a provider attached-code entry.
    /// </summary>
    public List<BracketExitTier>? NativeBracketStopTiers { get; set; }

    /// <summary>
    /// Whether this copy event originated from a protective/native child order.
    /// Follower entry guards must bypass these or a masked stop symbol can be mistaken for a new trade.
    /// </summary>
    public bool IsProtectiveChild { get; set; }

    /// <summary>
    /// Actual fill price from the master execution callback.
    /// Stored separately from LimitPrice because stop-limit orders also have limit prices,
    /// while provider-netted events have no limit price at all.
    /// </summary>
    public double? FilledPrice { get; set; }

    /// <summary>
    /// Time the source execution was finally filled.
    /// </summary>
    public DateTime? FilledTime { get; set; }

    /// <summary>
    /// Source notional/position value captured from the fill context for risk and audit.
    /// </summary>
    public double? SourceNotional { get; set; }

    /// <summary>
    /// Latest source leverage/margin setting associated with the fill.
    /// </summary>
    public int SourceLeverage { get; set; } = 1;

    /// <summary>
    /// Latest copy attempt status
    /// </summary>
    public CopyOrderStatus Status { get; set; }

    /// <summary>
    /// Number of processing attempts (for retry tracking)
    /// </summary>
    public int ProcessingAttempts { get; set; }

    /// <summary>
    /// Last error message if failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// List of target accounts to copy to
    /// </summary>
    public string[]? TargetAccounts { get; set; }

    /// <summary>
    /// Number of successful copies
    /// </summary>
    public int SuccessfulCopies { get; set; }

    /// <summary>
    /// Number of failed copies
    /// </summary>
    public int FailedCopies { get; set; }

    /// <summary>
    /// Time delay from signal to execution
    /// </summary>
    public double LatencyMs { get; set; }

    /// <summary>
    /// Parameterless constructor for serializers and object initializers; Symbol stays null until
    /// set, despite being declared non-nullable.
    /// </summary>
    public CopyOrder()
    {
        Id = Guid.NewGuid();
        // Local wall-clock time, not UTC, so timestamps from different machines or across a
        // daylight-saving change do not compare directly.
        Timestamp = DateTime.Now;
        Status = CopyOrderStatus.Pending;
        ProcessingAttempts = 0;
        SuccessfulCopies = 0;
        FailedCopies = 0;
    }

    /// <summary>
    /// Creates a new copy order
    /// </summary>
    public CopyOrder(
        string masterAccount,
        string sourceOrderId,
        string instrument,
        string symbol,
        OrderAction action,
        OrderType orderType,
        double quantity)
    {
        // Every copy order gets a fresh random Id, so two records built from the same source event
        // never share an Id; stable follower ids come from SourceOperationKey instead.
        Id = Guid.NewGuid();
        Timestamp = DateTime.Now;
        MasterAccountName = masterAccount;
        SourceOrderId = sourceOrderId;
        InstrumentName = instrument;
        Symbol = symbol;
        Action = action;
        OrderType = orderType;
        Quantity = quantity;
        Status = CopyOrderStatus.Pending;
        ProcessingAttempts = 0;
        SuccessfulCopies = 0;
        FailedCopies = 0;
    }

    /// <summary>
    /// Marks this copy order as processing
    /// </summary>
    public void MarkProcessing()
    {
        Status = CopyOrderStatus.Processing;
        ProcessingAttempts++;
    }

    /// <summary>
    /// Marks this copy order as completed
    /// </summary>
    public void MarkCompleted()
    {
        Status = CopyOrderStatus.Completed;
    }

    /// <summary>
    /// Marks this copy order as failed
    /// </summary>
    public void MarkFailed(string error)
    {
        // Failed is the only status ShouldRetry treats as retryable; Skipped and Completed are
        // final.
        Status = CopyOrderStatus.Failed;
        ErrorMessage = error;
    }

    /// <summary>
    /// Marks this copy order as skipped
    /// </summary>
    public void MarkSkipped(string reason)
    {
        // Reuses ErrorMessage to hold the skip reason, so a skipped order also carries text in
        // that field.
        Status = CopyOrderStatus.Skipped;
        ErrorMessage = reason;
    }

    /// <summary>
    /// Gets whether this copy operation should be retried
    /// </summary>
    public bool ShouldRetry(int maxRetries)
    {
        // With maxRetries 3, an order that failed after its third MarkProcessing has
        // ProcessingAttempts 3 and is not retried; zero or a negative value disables retries.
        return Status == CopyOrderStatus.Failed && ProcessingAttempts < maxRetries;
    }

    public override string ToString()
    {
        // FilledPrice is empty in the output when no fill price was recorded; the account count is
        // 0 when TargetAccounts is null.
        return $"[{Timestamp:HH:mm:ss.fff}] {MasterAccountName} {Action} {Quantity}x {Symbol} @ {FilledPrice:F2} -> {SuccessfulCopies}/{TargetAccounts?.Length ?? 0} accounts";
    }
}
