using System;
using System.Collections.Generic;

namespace DalleRio.Core;

public sealed record SaleItem(long ProductId, string Name, long UnitPrice, int Quantity)
{
    /// <summary>
    /// checked makes an overflowing price times quantity throw OverflowException instead of
    /// wrapping to a wrong total.
    /// </summary>
    public long Total => checked(UnitPrice * Quantity);
}

public sealed record Payment(PaymentMethod Method, long Tendered)
{
    /// <summary>
    /// What the cashier kept back at cash-out. It comes off what is tendered:
    /// it does not add to the total, and `Change` shrinks by the same amount.
    /// </summary>
    public long RetainedChange { get; init; }
}

/// <summary>
/// Total is passed in as its own value; nothing here checks it against the sum of the item totals.
/// </summary>
public sealed record Receipt(
    long Number,
    Guid RequestId,
    DateTimeOffset SoldAt,
    string StoreName,
    long Total,
    Payment Payment,
    IReadOnlyList<SaleItem> Items)
{
    // Who rang it up — null for an unsigned sale. A historic sale row may carry
    // an id that no longer resolves to an employee.
    public long? EmployeeId { get; init; }

    public string? EmployeeName { get; init; }

    /// <summary>Change due back to the customer, less
    /// <see cref="Payment.RetainedChange"/> that came off what was tendered.</summary>
    public long Change => Payment.Tendered - Total - Payment.RetainedChange;
}
