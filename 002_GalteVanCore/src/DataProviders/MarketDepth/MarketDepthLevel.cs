/*
 * Immutable order book level holding a price, a size and an order count that defaults to 0.
 */
namespace GalteVan.Core.DataProviders.MarketDepth;

public sealed class MarketDepthLevel
{
	public MarketDepthLevel(double price, double size, int orderCount = 0)
	{
		Price = price;
		Size = size;
		OrderCount = orderCount;
	}

	public double Price { get; }
	public double Size { get; }
	public int OrderCount { get; }
}
