/*
 * Immutable records that carry ledger and report results: trial-balance lines, business and
 * inventory totals, report rows, and paged result sets.
 */
namespace DalleRio.Core;

public sealed record TrialLine(
    Account Account,
    long Opening,
    long Debit,
    long Credit,
    long Closing);

public sealed record BusinessSummary(
    long Revenue,
    long KnownCost,
    long Expenses,
    long UnpricedUnits,
    long SalesCount,
    long Purchases,
    long CashIn,
    long CashOut,
    long StockValue,
    long UnpricedStock,
    long SupplierDue)
{
    /// <summary>
    /// Checked arithmetic throws OverflowException rather than wrapping; for example, Revenue 1000,
    /// KnownCost 600 and Expenses 150 give 250.
    /// </summary>
    public long KnownProfit => checked(Revenue - KnownCost - Expenses);
    /// <summary>
    /// Set only through an initializer and 0 when omitted, in which case OtherIncome equals the
    /// whole Revenue.
    /// </summary>
    public long SalesRevenue { get; init; }
    public long OtherIncome => checked(Revenue - SalesRevenue);
}

public sealed record ReportRow(
    string Label,
    string Detail,
    long Count,
    long Amount,
    long Extra);

public sealed record InventorySummary(
    long ProductCount,
    long LowStock,
    long OutOfStock,
    long StockValue);

public sealed record BusinessPage<T>(
    IReadOnlyList<T> Rows,
    bool More);
