/*
 * Lists MiFID algorithm id kinds: external is 1 and CQG is 2.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum MiFIDAlgorithmIdType
{
    MIFID_ALGORITHM_ID_TYPE_EXTERNAL = 1,
    MIFID_ALGORITHM_ID_TYPE_CQG
}
