/*
 * Immutable record holding an identifier, hold time, quantity and total for a held sale.
 */
using System;

namespace DalleRio.Core {
  public sealed record HeldSale(Guid Id, DateTimeOffset HeldAt, int Quantity, long Total);
}
