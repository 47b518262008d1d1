using System;

namespace DalleRio.Core;

/// <summary>
/// One counted cash amount and its reconciliation against the expected amount.
/// </summary>
public sealed record CashCount(
    long Id,
    DateTimeOffset CountedAt,
    string CountedBy,
    long Expected,
    long Counted,
    string Note,
    long? SettlementEntry,
    bool CanSettle)
{
    /// <summary>Counted − expected. Negative means a shortage.</summary>
    public long Difference => checked(Counted - Expected);
}
