using System;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// The gateway answered a mutation with a rejection or a conflict. Result is that answer, so a
/// catch can tell an authoritative rejection of this command (HasAuthoritativeGatewayCancelRejection)
/// from an order that was already final.
/// </summary>
public sealed class KucoinGatewayMutationConflictException : Exception
{
	public KucoinGatewayMutationConflictException(KucoinGatewayMutationResult result)
		: base(string.IsNullOrWhiteSpace(result?.Message) ? "KuCoin gateway refused the command." : result.Message)
	{
		Result = result ?? throw new ArgumentNullException(nameof(result));
	}

	public KucoinGatewayMutationResult Result { get; }
}
