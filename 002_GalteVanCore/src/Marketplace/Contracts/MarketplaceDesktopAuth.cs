namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Corps de requête envoyé par le desktop pour échanger le code OAuth.
/// </summary>
public sealed record MarketplaceDesktopTokenRequest(
    string Code,
    string CodeVerifier,
    string DeviceId);

/// <summary>
/// Renouvelle un access token desktop sans nouvelle interaction navigateur.
/// </summary>
public sealed record MarketplaceDesktopRefreshTokenRequest(
    string RefreshToken,
    string DeviceId);

/// <summary>
/// Jeton retourné au desktop. Il ne contient pas les cookies de la plateforme.
/// </summary>
public sealed record MarketplaceDesktopTokenResponse(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    string DeviceId);
