/*
 * Immutable records describe sale and purchase returns. Each header carries identifiers, return
 * time, employee, a stored total, payment or purchase method, reason and a read-only list of line
 * records. Only a purchase line derives its own total.
 */
using System;
using System.Collections.Generic;

namespace DalleRio.Core {
  public sealed record SaleReturnLine(
    long ProductId,
    string Name,
    long UnitPrice,
    int Quantity
  );

  public sealed record SaleReturn(
    long Id,
    Guid RequestId,
    long SaleNumber,
    DateTimeOffset ReturnedAt,
    string EmployeeName,
    long Total,
    PaymentMethod Method,
    string Reason,
    IReadOnlyList<SaleReturnLine> Items
  );

  public sealed record PurchaseReturnLine(
    long ProductId,
    string Name,
    int Quantity,
    long UnitCost
  ) {
    /// <summary>
    /// Computed on each read from cost and quantity, e.g. 250 × 4 = 1000; checked makes an
    /// overflowing product throw OverflowException instead of wrapping.
    /// </summary>
    public long Total => checked(UnitCost * Quantity);
  }

  public sealed record PurchaseReturn(
    long Id,
    Guid RequestId,
    long PurchaseNumber,
    string Supplier,
    DateTimeOffset ReturnedAt,
    string EmployeeName,
    long Total,
    PurchaseMethod Method,
    string Reason,
    IReadOnlyList<PurchaseReturnLine> Items
  );
}
