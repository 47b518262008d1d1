namespace DalleRio.Core.Tests;

public class PurchasesTests
{
    [Fact]
    public void CreditPurchaseByTheCartonAddsStockCostAndSupplierDue()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 0, unitsPerPack: 12);
        var supplier = store.Db.AddSupplier("الأمل", "0100", 0);

        // 27 units are 2 cartons of 12 plus 3 loose units. The unit cost passed is 1000 / 12,
        // truncated to 83.
        var number = store.Db.ReceivePurchase(Guid.NewGuid(), supplier, "INV-1", PurchaseMethod.Credit,
            [new PurchaseItem(oil, 27, 1000 / 12) { Carton = new CartonPurchase(2, 12, 1000) }]);

        Assert.Equal(27, store.Stock(oil));
        // 2250 is 27 × 1000 / 12. Using the truncated 83 would give 2000 + 3 × 83 = 2249, so the
        // total follows the carton price.
        Assert.Equal(2250, Assert.Single(store.Db.Suppliers("الأمل").Rows).Due);
        Assert.Equal(2250, store.Db.InventoryOverview().StockValue);
        var line = Assert.Single(store.Db.PurchaseLines(number));
        Assert.Equal((2250L, 2, 12), (line.Total, line.Carton!.Count, line.Carton.UnitsPerPack));
        // The last carton price is kept per product and pack size.
        Assert.Equal(1000, store.Db.LastCartonPrice(oil, 12));
        Assert.Equal(PurchaseMethod.Credit, Assert.Single(store.Db.Purchases(TestStore.Today, TestStore.Today, 0).Rows).Method);
    }

    [Fact]
    public void PurchaseIsPostedOnceAndRefusesARepeatedReferenceOrCashBeyondTheDrawer()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 0);
        var supplier = store.Db.AddSupplier("الأمل", "", 0);
        var request = Guid.NewGuid();
        PurchaseItem[] items = [new(oil, 10, 300)];

        var number = store.Db.ReceivePurchase(request, supplier, "A1", PurchaseMethod.Credit, items);

        // The same request id returns the first number, and stock shows only one receipt of 10.
        Assert.Equal(number, store.Db.ReceivePurchase(request, supplier, "A1", PurchaseMethod.Credit, items));
        // References are compared trimmed and without regard to case, so " a1 " clashes with "A1".
        Assert.Throws<ShopException>(() => store.Db.ReceivePurchase(Guid.NewGuid(), supplier, " a1 ", PurchaseMethod.Credit, items));
        store.Db.RecordCashMovement(CashMovement.Deposit, 2000, "");
        // Cash of 10 × 300 = 3000 is more than the 2000 in the drawer, so the purchase is refused.
        Assert.Throws<ShopException>(() => store.Db.ReceivePurchase(Guid.NewGuid(), supplier, "", PurchaseMethod.Cash, items));
        Assert.Equal(10, store.Stock(oil));
    }

    [Fact]
    public void SupplierReturnIsTheManagersAndWithinWhatWasBought()
    {
        using var store = new TestStore();
        var manager = store.Manager();
        var oil = store.Product("زيت", 1000, 0);
        var supplier = store.Db.AddSupplier("الأمل", "", 0);
        var number = store.Db.ReceivePurchase(Guid.NewGuid(), supplier, "", PurchaseMethod.Credit, [new PurchaseItem(oil, 10, 300)], manager);

        // An employee with only the Purchases section cannot return, even one who receives
        // purchases.
        Assert.Throws<ShopException>(() => store.Db.ReturnPurchaseForUser(Guid.NewGuid(), number, [new(oil, "", 4, 0)],
            PurchaseMethod.Credit, "تالف", store.Staff(ShopSection.Purchases)));
        // 11 is more than the 10 bought.
        Assert.Throws<ShopException>(() => store.Db.ReturnPurchaseForUser(Guid.NewGuid(), number, [new(oil, "", 11, 0)],
            PurchaseMethod.Credit, "تالف", manager));
        var returned = store.Db.ReturnPurchaseForUser(Guid.NewGuid(), number, [new(oil, "", 4, 0)], PurchaseMethod.Credit, "تالف", manager);

        // 4 × 300 = 1200. Due drops from 3000 to 1800 and stock from 10 to 6.
        Assert.Equal(1200, returned.Total);
        Assert.Equal(6, store.Stock(oil));
        Assert.Equal(1800, Assert.Single(store.Db.Suppliers("").Rows).Due);
        // After 4 returned, only 6 remain returnable, so 7 is refused.
        Assert.Throws<ShopException>(() => store.Db.ReturnPurchaseForUser(Guid.NewGuid(), number, [new(oil, "", 7, 0)],
            PurchaseMethod.Credit, "تالف", manager));
    }

    [Fact]
    public void SupplierOpeningDuePaymentsAndStatement()
    {
        using var store = new TestStore();
        var supplier = store.Db.AddSupplier("الأمل للتوريدات", "01001234567", 5000);
        store.Db.RecordCashMovement(CashMovement.Deposit, 10000, "");

        Assert.Throws<ShopException>(() => store.Db.AddSupplier("الأمل للتوريدات", "", 0));
        // Search matches a prefix of the phone number as well as the name.
        Assert.Equal(supplier, Assert.Single(store.Db.Suppliers("0100123").Rows).Id);
        Assert.Empty(store.Db.Suppliers("النور").Rows);
        // Paying 5001 is more than the 5000 due.
        Assert.Throws<ShopException>(() => store.Db.PaySupplier(supplier, 5001, PurchaseMethod.Cash, ""));
        store.Db.PaySupplier(supplier, 2000, PurchaseMethod.Cash, "دفعة");

        // Due 5000 − 2000 = 3000. Cash 10000 − 2000 = 8000.
        Assert.Equal((3000L, 8000L), (Assert.Single(store.Db.Suppliers("الأمل").Rows).Due, store.Db.CashBalance()));
        // The ledger lists newest first, with a running balance: the opening due credits 5000, and
        // the payment debits 2000, leaving 3000.
        Assert.Equal([(2000L, 0L, 3000L), (0L, 5000L, 5000L)],
            store.Db.SupplierLedger(supplier, 0).Rows.Select(line => (line.Debit, line.Credit, line.Balance)));
    }
}
