using System;
using System.Collections.Generic;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;

namespace GalteVan.Core.Classes;

/// <summary>
/// Orders an account added, updated or removed in one change.
/// </summary>
public class OrderChangeEventArgs : EventArgs
{
    public OrderChangeEventArgs(OrderChangeAction changeAction, IReadOnlyList<Order> orders)
    {
        ChangeAction = changeAction;
        Orders = orders;
    }

    public OrderChangeAction ChangeAction { get; }

    public IReadOnlyList<Order> Orders { get; }
}

/// <summary>
/// Positions an account added, updated or removed in one change.
/// </summary>
public class PositionChangeEventArgs : EventArgs
{
    public PositionChangeEventArgs(PositionChangeAction changeAction, IReadOnlyList<Position> positions)
    {
        ChangeAction = changeAction;
        Positions = positions;
    }

    public PositionChangeAction ChangeAction { get; }

    public IReadOnlyList<Position> Positions { get; }
}
