using System;
using GalteVan.Core.DataProviders.Enums;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// One API endpoint: its address, how it is secured and whether its answer may be cached.
/// </summary>
public class EndpointData
{
    public EndpointData(Uri uri, EndpointSecurityType securityType, bool useCache = false)
    {
        Uri = uri;
        SecurityType = securityType;
        UseCache = useCache;
    }

    public Uri Uri { get; }

    public EndpointSecurityType SecurityType { get; }

    public bool UseCache { get; }

    public override string ToString()
    {
        return $"{SecurityType} {Uri}";
    }
}
