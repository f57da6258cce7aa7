using System;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Core.TradeCopier;

/// <summary>
/// Client order ids of the copier's own position orders (sync, repair, flatten).
/// </summary>
internal static class TradeCopierPositionIntent
{
    /// <summary>
    /// The same intent (kind, follower, instrument, position side and key, from and to quantity,
    /// risk context and position epoch) always gets the same id, so repeating a repair that has
    /// not yet shown up on the follower cannot send a second order.
    /// </summary>
    internal static string CreateClientOrderId(
        Guid copierId,
        string intentKind,
        Account followerAccount,
        Instrument instrument,
        string providerPositionKey,
        string providerPositionSide,
        double currentSignedQuantity,
        double targetSignedQuantity,
        string marginMode,
        string settlementCurrency,
        string intentEpoch)
    {
        var symbol = instrument?.Symbol ?? instrument?.LocalSymbol ?? instrument?.DpId ?? "-";
        var sourceOperationKey = FormattableString.Invariant(
            $"{symbol}|{providerPositionKey ?? "-"}|{providerPositionSide ?? "-"}|{currentSignedQuantity:0.########}|{targetSignedQuantity:0.########}|{marginMode ?? "-"}|{settlementCurrency ?? "-"}|{intentEpoch ?? "-"}");
        var accountScope = !string.IsNullOrWhiteSpace(followerAccount?.ExternalAccountId)
            ? followerAccount.ExternalAccountId + "|" + (followerAccount.ProviderScopeKey ?? "-")
            : !string.IsNullOrWhiteSpace(followerAccount?.LocalId)
                ? followerAccount.LocalId
                : !string.IsNullOrWhiteSpace(followerAccount?.TradingDisplayName)
                    ? followerAccount.TradingDisplayName
                    : $"connection-{followerAccount?.Connection?.Id ?? 0}";
        return TradeCopierClientOrderId.Create(
            copierId,
            sourceOperationKey,
            followerAccount?.Connection?.Id ?? 0,
            accountScope,
            "POSITION:" + (string.IsNullOrWhiteSpace(intentKind) ? "SYNC" : intentKind));
    }
}
