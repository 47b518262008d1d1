/*
 * Immutable records for purchases, accounts, journal entries and ledger lines, with amounts held
 * as long integers; only PurchaseLine computes a value.
 */
namespace DalleRio.Core;

public sealed record PurchaseLine(
    long ProductId,
    string Name,
    int Quantity,
    long UnitCost)
{
    public CartonPurchase? Carton { get; init; }

    public int Pallets { get; init; }

    public int? CasesPerPallet { get; init; }

    public long? RecordedTotal { get; init; }

    /// <summary>
    /// Uses RecordedTotal when set, otherwise the product: UnitCost 250 and Quantity 4 give 1000,
    /// and an overflowing product throws OverflowException rather than wrapping.
    /// </summary>
    public long Total => RecordedTotal ?? checked(UnitCost * Quantity);
}

public sealed record Purchase(
    long Number,
    string Day,
    string Supplier,
    string Reference,
    PurchaseMethod Method,
    long Total);

public sealed record Account(
    int Code,
    string Name,
    string Group,
    bool Manual);

public sealed record JournalLine(
    int Account,
    long Debit,
    long Credit);

public sealed record LedgerLine(
    long Entry,
    string Day,
    string Memo,
    long Debit,
    long Credit,
    long Balance);

public sealed record JournalEntry(
    long Id,
    string Day,
    string Memo,
    string Source,
    long Total);
