namespace GalteVan.Core.DataProviders.Enums;

public enum EndpointSecurityType
{
    /// <summary>
    /// None is 0, the value an unset field holds.
    /// </summary>
    None,
    ApiKey, // requires only the X-MBX-APIKEY header, this endpoint is for placing an order only.
    Signed, // endpoint requires sending a valid API-Key and signature.
    Token, // endpoint requires sending a valid cqg token.
}
