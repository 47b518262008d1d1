namespace DalleRio.Core;

/// <summary>
/// Shape of a product at creation time, before the catalogue has assigned
/// a database id.
/// </summary>
public sealed record ProductDraft(
    string Name,
    string Category,
    string Barcode,
    long Price,
    byte[] Image)
{
    /// <summary>
    /// Pieces per sale-unit (carton/bag/…). Null = leave the stored value as-is;
    /// a value sets it, and UnitsPerPack = 1 is the explicit "loose" gesture.
    /// </summary>
    public int? UnitsPerPack { get; init; }

    /// <summary>
    /// Which section sells it (Food, Non-Food, Produce, Pharmacy, or a custom
    /// one). Null = leave the stored binding as-is.
    /// </summary>
    public string? Department { get; init; }

    /// <summary>
    /// How one unit is carved off the supply. Null = leave the stored kind
    /// as-is.
    /// </summary>
    public SupplyPackaging? Packaging { get; init; }
}
