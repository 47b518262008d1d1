namespace DalleRio.Core.Tests;

public class InventoryTests
{
    [Fact]
    public void ProductIsAddedAndEditedWithItsPackaging()
    {
        using var store = new TestStore();
        var id = store.Db.SaveProduct(null, new ProductDraft("مياه", "مياه", "", 500, null!)
        {
            UnitsPerPack = 12, Department = "مشروبات", Packaging = new SupplyPackaging(SupplyMode.Case, 40, null, "زجاجة"),
        }, 24);
        var added = store.Db.FindProduct(id)!;
        // 480 units per pallet = 12 units per pack × 40 cases per pallet.
        Assert.Equal((12, SupplyMode.Case, 480, "زجاجة", "مشروبات", 24),
            (added.UnitsPerPack, added.Packaging.Mode, added.UnitsPerPallet, added.Packaging.SellingUnit, added.Department, added.Stock));

        // On an edit the stock argument of 0 is not applied, and stock stays at 24. A draft with
        // no packaging and one unit per pack falls back to Individual.
        store.Db.SaveProduct(id, new ProductDraft("مياه صغيرة", "مياه", "", 600, null!) { UnitsPerPack = 1 }, 0);

        var edited = store.Db.FindProduct(id)!;
        Assert.Equal(("مياه صغيرة", 600L, 1, SupplyMode.Individual, (int?)null, 24),
            (edited.Name, edited.Price, edited.UnitsPerPack, edited.Packaging.Mode, edited.Packaging.CasesPerPallet, edited.Stock));
        // All 24 opening units were never costed, so they are all still unpriced.
        Assert.Equal(24, store.Db.UnpricedQuantity(id));
    }

    [Fact]
    public void BarcodeOfAnotherProductOrOfAnEmployeeIsRefused()
    {
        using var store = new TestStore();
        store.Product("زيت", 1000, 0, "622001");
        var employee = store.Db.SaveEmployee(null, "سارة", true);

        // Arabic-Indic digits are read as Latin ones, so ٦٢٢٠٠١ clashes with 622001.
        Assert.Throws<ShopException>(() => store.Product("زيت تاني", 1000, 0, "٦٢٢٠٠١"));
        Assert.Throws<ShopException>(() => store.Product("سكر", 1000, 0, employee.Barcode));
    }

    [Fact]
    public void ProductWithoutBarcodeGetsOne98CodeAndKeepsIt()
    {
        using var store = new TestStore();
        var id = store.Product("سكر", 1000, 0);

        var code = store.Db.EnsureProductBarcode(id).Barcode;

        // A generated code is "98" followed by eight digits. The second call must return the same
        // code, not a new one.
        Assert.Matches("^98[0-9]{8}$", code);
        Assert.Equal(code, store.Db.EnsureProductBarcode(id).Barcode);
        Assert.Equal(id, store.Db.FindBarcode(code)!.Id);
    }

    [Fact]
    public void AdjustmentDownPostsTheKnownCostAndNeverGoesBelowZero()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 0);
        var supplier = store.Db.AddSupplier("الأمل", "", 0);
        store.Db.ReceivePurchase(Guid.NewGuid(), supplier, "", PurchaseMethod.Credit, [new PurchaseItem(oil, 10, 300)]);

        store.Db.AdjustStock(oil, 5, "جرد");
        store.Db.AdjustStock(oil, -4, "تالف");

        // 10 bought + 5 counted − 4 damaged = 11.
        Assert.Equal(11, store.Stock(oil));
        // The loss is valued at the known cost of 300: 4 × 300 = 1200.
        Assert.Equal(1200, store.Db.AccountPeriod(Accounts.StockLoss, TestStore.Today, TestStore.Today).Closing);
        // The 5 units added by count stay unpriced, so the loss was taken from the 10 priced
        // units.
        Assert.Equal(5, store.Db.UnpricedQuantity(oil));
        // Removing 12 of 11 is refused, and stock is left unchanged.
        Assert.Throws<ShopException>(() => store.Db.AdjustStock(oil, -12, "تالف"));
        Assert.Equal(11, store.Stock(oil));
    }

    [Fact]
    public void OpeningStockIsValuedOnceAndCountsInTheOverview()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 40);
        store.Product("سكر", 500, 2);
        store.Product("أرز", 700, 0);

        store.Db.ValueOpeningStock(oil, 125);

        // Opening stock can be valued only once per product.
        Assert.Throws<ShopException>(() => store.Db.ValueOpeningStock(oil, 125));
        Assert.Equal(0, store.Db.UnpricedQuantity(oil));
        // 5000 is 40 units × 125. Sugar at 2 and rice at 0 give the two single counts.
        Assert.Equal(new InventorySummary(3, 1, 1, 5000), store.Db.InventoryOverview());
        Assert.Equal(5000, store.Db.AccountPeriod(Accounts.Stock, TestStore.Today, TestStore.Today).Closing);
    }
}
