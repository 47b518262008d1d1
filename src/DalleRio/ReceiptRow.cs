/*
 * Wraps one receipt as a display row, turning its sale time, payment method, employee and total
 * into text.
 */
using DalleRio.Core;

namespace DalleRio;

public sealed record ReceiptRow(Receipt Receipt)
{
    public string DateText => Receipt.SoldAt.ToString("dd/MM/yyyy HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Every method other than Cash gets the same non-cash label.
    /// </summary>
    public string MethodText => Receipt.Payment.Method != PaymentMethod.Cash ? "فيزا" : "كاش";
    public string EmployeeText => Receipt.EmployeeName ?? "بدون موظف";
    public string TotalText => Money.Format(Receipt.Total) + " ج.م.";
}
