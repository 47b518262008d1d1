using DalleRio.Core;
using System.ComponentModel;
using System.Media;
using System.Windows.Media;

namespace DalleRio;

/// <summary>
/// Binding wrapper for one cart line; the UI learns of quantity changes only through
/// PropertyChanged raised by ChangeQuantity.
/// </summary>
public sealed class CartRow : INotifyPropertyChanged
{
    public CartRow(SaleItem item, int stock, ImageSource? image = null)
    {
        Item = item;
        Stock = stock;
        Image = image;
    }

    /// <summary>The sale line. Its total is re-read after every quantity change.</summary>
    public SaleItem Item { get; private set; }
    /// <summary>Pieces available for this line.</summary>
    public int Stock { get; set; }

    /// <summary>Real product photo, or null when the catalog has none.</summary>
    public ImageSource? Image { get; }
    public bool Placeholder => Image is null;

    public string PriceText => Money.Format(Item.UnitPrice);

    public string TotalText => Money.Format(Item.Total);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Change may be negative; no bound is applied here, so the quantity can drop to zero or below,
    /// or exceed Stock, unless the caller checks.
    /// </summary>
    public void ChangeQuantity(int change)
    {
        // SaleItem is a record, so the line is replaced rather than mutated, and both Item and
        // TotalText notifications are needed for the view to refresh.
        Item = Item with { Quantity = Item.Quantity + change };
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Item)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TotalText)));
    }
}
