/*
 * Lists trade subscription scopes numbered 1 to 4: orders, positions, collateral, account summary.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;

public enum SubscriptionScope
{
    SUBSCRIPTION_SCOPE_ORDERS = 1,
    
    SUBSCRIPTION_SCOPE_POSITIONS,
    
    SUBSCRIPTION_SCOPE_COLLATERAL,
    
    SUBSCRIPTION_SCOPE_ACCOUNT_SUMMARY
}
