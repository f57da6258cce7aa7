/*
 * Event data classes: one holds an order whose status is being reported, the other holds realized
 * and unrealized amounts for an account; both store their constructor arguments in settable
 * properties.
 */
using System;
using GalteVan.Core.Market;
namespace GalteVan.Core.DataProviders.ExchangeMockUp{
public class ExchangeOrderStatusEventArgs : EventArgs
    {
        public ExchangeOrderStatusEventArgs(Order order)
        {
            Order = order;
        }

        public Order Order { get; set; }
    }
    public class AccountEventArgs : EventArgs
    {
        public AccountEventArgs(double realized, double unrealized)
        {
            Realized = realized;
            Unrealized = unrealized;
        }

        public double Realized { get; set; }
        public double Unrealized { get; set; }
    }
}
