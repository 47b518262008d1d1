namespace DalleRio.Core;

/// <summary>
/// Defines a data transfer contract for supplier information, including their unique identifier, name, contact
/// phone number, and outstanding balance.
/// </summary>
/// <param name="Id">The unique identifier for the supplier.</param>
/// <param name="Name">The name of the supplier.</param>
/// <param name="Phone">The contact phone number for the supplier. May be null if not provided.</param>
/// <param name="Due">The outstanding amount due to the supplier, expressed as a long integer.</param>
public sealed record Supplier(long Id, string Name, string? Phone, long Due);

/// A piece-based product can be purchased by the carton.
/// <param name="Count">Count.</param>
/// <param name="UnitsPerPack">Units Per Pack.</param>
/// <param name="Price">Price.</param>
public sealed record CartonPurchase(int Count, int UnitsPerPack, long Price)
{
    /// <summary>
    /// The result is negative when cartons hold more pieces than quantity, and checked makes
    /// overflow throw.
    /// </summary>
    public int LoosePieces(int quantity) => checked(quantity - (Count * UnitsPerPack));

    /// <summary>
    /// Full cartons are charged at the carton price and loose pieces pro rata, rounded half away
    /// from zero. For example, 2 cartons of 12 at 1000 with quantity 27 give 2000 + 3×1000/12 =
    /// 2250.
    /// </summary>
    public long TotalFor(int quantity) =>
        checked((Count * Price) + (long)decimal.Round(
            (decimal)LoosePieces(quantity) * Price / UnitsPerPack,
            0,
            MidpointRounding.AwayFromZero));
}

/// A purchased product counted in pieces, optionally bought by the carton and counted on pallets.
/// <param name="ProductId">Product Id.</param>
/// <param name="Quantity">Quantity.</param>
/// <param name="UnitCost">Unit Cost.</param>
public sealed record PurchaseItem(long ProductId, int Quantity, long UnitCost)
{
    public CartonPurchase? Carton { get; init; }
    public int Pallets { get; init; }
    public int? CasesPerPallet { get; init; }
    public long? NewSalePrice { get; init; }
    /// <summary>
    /// Carton pricing replaces UnitCost×Quantity whenever a carton is set.
    /// </summary>
    public long Total => Carton?.TotalFor(Quantity) ?? checked(UnitCost * Quantity);
    public const int MaxQuantity = 100_000;

    public void Validate()
    {
        if (ProductId <= 0 || Quantity is <= 0 or > MaxQuantity || UnitCost is < 0 or > Money.MaxPrice ||
            NewSalePrice is < 0 or > Money.MaxPrice)
        {
            throw new ShopException("راجع كمية القطع وأسعار الشراء والبيع.");
        }
        // The product is cast to long so that comparing carton pieces with Quantity cannot
        // overflow.
        if (Carton is { } carton && (carton.Count < 0 || carton.UnitsPerPack <= 1 ||
            (long)carton.Count * carton.UnitsPerPack > Quantity || carton.Price < 0 || carton.Price > Money.MaxPrice * carton.UnitsPerPack ||
            UnitCost != carton.Price / carton.UnitsPerPack))
        {
            throw new ShopException("راجع عدد الكراتين وحجم الكرتونة وسعرها.");
        }
        // CasesPerPallet is required only when there are pallets, and pallets×cases must not
        // exceed the piece quantity.
        if (Pallets < 0 || CasesPerPallet is < 1 || (Pallets > 0 && (CasesPerPallet is not int cases ||
            Pallets * (long)cases > Quantity)))
        {
            throw new ShopException("راجع عدد بالتات الشحن وعدد الكراتين في البالتة.");
        }
    }
}
