namespace GalteVan.Core.DataProviders.Common.Request;

/// <summary>
/// An argument a request carries through to its provider as it was given (for a cancel, the
/// Order itself).
/// </summary>
public class RequestArgument
{
    public object? RequestArg { get; set; }
}
