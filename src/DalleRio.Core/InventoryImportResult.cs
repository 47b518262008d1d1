/*
 * Holds the outcome of an inventory import as counts: the constructor sets the item, barcode and
 * image tallies, and the three packaging counts are set separately through initializers.
 */
namespace DalleRio.Core;

/// <summary>
/// Summary of an inventory workbook import.
/// </summary>
public sealed record InventoryImportResult(
    int Added,
    int Skipped,
    int WithoutCartonSize,
    int BarcodesFilled,
    int BarcodeConflicts,
    int ImagesSaved,
    int UnavailableImages)
{
    public int PackagingUpdated { get; init; }
    public int DeferredPackaging { get; init; }
    public int PackagingConflicts { get; init; }
}
