/*
 * Lists open or close instructions for an order, numbered 1 to 3 by position.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

public enum OpenCloseInstruction
{
    OPEN_CLOSE_INSTRUCTION_OPEN = 1,
    
    OPEN_CLOSE_INSTRUCTION_CLOSE,
    
    OPEN_CLOSE_INSTRUCTION_CLOSE_YESTERDAY,
}
