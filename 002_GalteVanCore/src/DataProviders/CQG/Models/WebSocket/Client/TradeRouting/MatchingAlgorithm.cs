/*
 * Lists position matching algorithms with explicit values: FIFO 1, HBHS 2, LIFO 3.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;

public enum MatchingAlgorithm
{
    MATCHING_ALGORITHM_FIFO = 1,
    
    MATCHING_ALGORITHM_HBHS = 2,
    
    MATCHING_ALGORITHM_LIFO = 3
}
