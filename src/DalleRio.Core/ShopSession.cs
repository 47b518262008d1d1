/*
 * Records who is signed in to a store. A session with no employee is the manager, who can access
 * every section.
 */
using System;

namespace DalleRio.Core;

public sealed class ShopSession
{
    internal ShopSession(Guid storeId, Employee? employee)
    {
        StoreId = storeId;
        Employee = employee;
    }

    internal Guid StoreId { get; }
    public Employee? Employee { get; }
    public bool IsManager => Employee == null;
    public string Name => Employee?.Name ?? "المدير";
    /// <summary>
    /// An employee needs every requested bit, so Sections 5 grants Cashier (1) but not Cashier |
    /// Inventory (3).
    /// </summary>
    public bool CanAccess(ShopSection section) => IsManager || (Employee!.Sections & section) == section;
}
