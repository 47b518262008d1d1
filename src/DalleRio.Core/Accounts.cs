/*
 * Gives each ledger account a fixed numeric code as a constant, and lists every code with its
 * display name, category label and a flag, so other code can name accounts by constant and read
 * their details from All.
 */
namespace DalleRio.Core;

public static class Accounts
{
    public const int Cash = 110;
    public const int Bank = 120;
    public const int Card = 125;
    public const int Stock = 130;
    public const int Payable = 210;
    public const int Equity = 310;
    public const int Sales = 410;
    public const int OtherIncome = 420;
    public const int Cost = 510;
    public const int Expenses = 520;
    public const int StockLoss = 530;

    /// <summary>
    /// Holds one Account for each of the eleven constants above, in ascending code order.
    /// Array.AsReadOnly stops callers from replacing entries through the list.
    /// </summary>
    public static IReadOnlyList<Account> All { get; } = Array.AsReadOnly(
    [
        new Account(Cash, "الخزنة", "أصول", true),
        new Account(Bank, "البنك", "أصول", true),
        new Account(Card, "تسويات الفيزا", "أصول", true),
        new Account(Stock, "المخزون", "أصول", false),
        new Account(Payable, "الموردون", "التزامات", false),
        new Account(Equity, "رأس المال والأرصدة الافتتاحية", "حقوق ملكية", true),
        new Account(Sales, "إيراد المبيعات", "إيرادات", false),
        new Account(OtherIncome, "إيرادات أخرى", "إيرادات", true),
        new Account(Cost, "تكلفة البضاعة المباعة", "تكاليف", false),
        new Account(Expenses, "مصروفات التشغيل", "مصروفات", true),
        new Account(StockLoss, "عجز وتالف المخزون", "مصروفات", false)
    ]);
}
