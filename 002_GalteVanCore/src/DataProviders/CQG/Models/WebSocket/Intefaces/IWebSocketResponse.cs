namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Intefaces;

/// <summary>
/// Marks a message decoded from the CQG WebSocket (ServerMsg). Nothing reads a member of it.
/// </summary>
public interface IWebSocketResponse
{
}
