using DalleRio.Core;
using System.Windows.Media;

namespace DalleRio;

/// <summary>Everything one tile displays: the product and its decoded image (or null on the fallback glyph).</summary>
public sealed record ProductCard(Product Product, ImageSource? Image)
{
    public string PriceText => Money.Format(Product.Price) + " ج.م.";
    public bool SoldOut => Product.Stock == 0;
    public bool LowStock => Product.Stock is > 0 and <= 3;

    /// <summary>
    /// Zero stock reads as sold out, 1 to 3 as remaining, anything else as available; a negative
    /// stock falls through to the available wording.
    /// </summary>
    public string StockText => SoldOut ? "نفد الرصيد" : LowStock
        ? $"متبقي {Product.Stock}"
        : $"متاح {Product.Stock}";

    public string ClassificationText => $"{CatalogFilters.DepartmentLabel(Product.Department)} · {Product.Category}";

    /// <summary>
    /// Only Case shows a count with its selling unit, for example 12 units per pack; any other
    /// mode reads as undocumented.
    /// </summary>
    public string PackSizeText => Product.Packaging.Mode == SupplyMode.Case
        ? $"{Product.UnitsPerPack} {Product.Packaging.SellingUnit}"
        : Product.Packaging.Mode == SupplyMode.Individual
            ? "بالقطعة / الشكارة"
            : "غير موثّق";

    /// <summary>
    /// A null CasesPerPallet shows a dash instead of a number.
    /// </summary>
    public string PalletSizeText => Product.Packaging.CasesPerPallet is { } cases ? $"{cases} كرتونة" : "—";

    public bool Placeholder => Image is null;
}
