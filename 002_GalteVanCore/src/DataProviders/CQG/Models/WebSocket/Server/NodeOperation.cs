namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

/// <summary>
/// Symbol Node operation.
/// </summary>
public enum NodeOperation
{
    /// <summary>
    /// SUM 1, MUL 2, DIV 3; zero names no operation.
    /// </summary>
    NODE_OPERATION_SUM = 1,
    NODE_OPERATION_MUL,
    NODE_OPERATION_DIV
}
