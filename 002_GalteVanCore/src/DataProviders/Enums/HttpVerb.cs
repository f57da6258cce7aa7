/*
 * Lists the HTTP methods GET, POST, DELETE and PUT used for requests.
 */
namespace GalteVan.Core.DataProviders.Enums;

public enum HttpVerb
{
    GET,
    POST,
    DELETE,
    PUT
}
