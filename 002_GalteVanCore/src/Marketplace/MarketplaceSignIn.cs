using GalteVan.Core.DataProviders.ServerApi;

namespace GalteVan.Core.Marketplace;

/// <summary>
/// Connects the desktop to the marketplace as the program does it: the platform address from the
/// settings, the PKCE sign-in shown by a host the program gives, the callback read by the flow that
/// built the sign-in address, and the code exchanged for tokens bound to this device.
/// </summary>
public static class MarketplaceSignIn
{
    /// <summary>
    /// The platform the marketplace client talks to: the platform API address, which Session.Start
    /// takes from the ApiServerUrl option (ServerEndpoints.BaseUrl, https://galtevan.example until then).
    /// </summary>
    public static Uri PlatformBaseUri => new(ServerEndpoints.BaseUrl, UriKind.Absolute);

    /// <summary>
    /// The host shows the flow's AuthorizationUri and returns the address at which the sign-in came
    /// back (the first one the flow's TryReadCallback accepts), or null when the user closed it.
    /// Throws when the sign-in was closed or refused; otherwise the tokens are stored.
    /// </summary>
    public static async Task ConnectAsync(
        MarketplacePlatformClient client,
        Uri platformBaseUri,
        Func<MarketplaceAuthorizationFlow, CancellationToken, Task<Uri?>> signInHost,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(signInHost);
        var flow = MarketplaceAuthorizationFlow.Create(platformBaseUri, client.ConnectionState);
        var callback = await signInHost(flow, cancellationToken).ConfigureAwait(false);
        if (callback is null || !flow.TryReadCallback(callback, out var code, out var error))
            throw new OperationCanceledException("The marketplace sign-in was closed before it completed.");
        if (!string.IsNullOrWhiteSpace(error))
            throw new InvalidOperationException("The marketplace sign-in failed: " + error);
        await client.ExchangeCodeAsync(code, flow.CodeVerifier, cancellationToken).ConfigureAwait(false);
    }
}
