/*
 * Exercises selling against a fresh temporary store built by TestStore. It covers product search
 * and filtering, cashier paging, cash and card sales with their stock and ledger effects, refusal
 * of a whole sale, repeated request ids, held sales, receipt history and manager-only customer
 * returns. Each test seeds products and staff through TestStore, calls the ShopDatabase methods,
 * and reads results back through stock counts, balances and the trial balance.
 */
namespace DalleRio.Core.Tests;

public class SalesTests
{
    /// <summary>
    /// Keeps ids in page order, so assertions also check the order of results.
    /// </summary>
    static long[] Ids(ProductPage page) => [.. page.Items.Select(product => product.Id)];

    [Fact]
    public void SearchIgnoresDiacriticsAndAlefFormsAndFindsBarcodes()
    {
        using var store = new TestStore();
        var rice = store.Product("أُرز الضُحى", 2500, 5, "6221000");
        store.Product("سكر", 1800, 5);

        // The query is written without diacritics and with a plain alef, yet matches the stored
        // name. A null category means no category filter.
        Assert.Equal([rice], Ids(store.Db.SearchProducts("ارز الضحى", null!, 0)));
        // A barcode typed in Arabic-Indic digits matches the stored Western digits.
        Assert.Equal([rice], Ids(store.Db.SearchProducts("٦٢٢١٠٠٠", null!, 0)));
        // Surrounding spaces are ignored when looking up a barcode.
        Assert.Equal(rice, store.Db.FindBarcode(" 6221000 ")!.Id);
    }

    [Fact]
    public void SearchFiltersByDepartmentCategoryAndStockState()
    {
        using var store = new TestStore();
        var cheese = store.Product("جبنة", 3000, 2, category: "ألبان وأجبان");
        var milk = store.Product("لبن", 2000, 10, category: "ألبان وأجبان");
        var lamp = store.Product("لمبة", 5000, 0, category: "لمبات وكشافات");

        // Products are saved with only a category; the department in each pair is derived from it.
        Assert.Equal([new("بقالة", "ألبان وأجبان"), new("كهرباء وإضاءة", "لمبات وكشافات")], store.Db.ProductClassifications());
        Assert.Equal([cheese, milk], Ids(store.Db.SearchProducts("", null!, 0, department: "بقالة")));
        // Cheese at stock 2 counts as low, while milk at 10 does not.
        Assert.Equal([cheese], Ids(store.Db.SearchProducts("", "ألبان وأجبان", 0, stockState: "low")));
        Assert.Equal([lamp], Ids(store.Db.SearchProducts("", null!, 0, stockState: "out")));
        // Available excludes both out-of-stock and low-stock items, so only milk is returned.
        Assert.Equal([milk], Ids(store.Db.SearchProducts("", null!, 0, stockState: "available")));
    }

    [Fact]
    public void CashierPagesShowAvailableProductsFirstAndSayWhetherMoreFollow()
    {
        using var store = new TestStore();
        var soldOut = store.Product("أ صنف خلص", 100, 0);
        for (var number = 1; number <= 6; number++) store.Product("صنف " + number, 100, 5);

        // Seven products, six of them in stock. With the final flag set, the six in-stock ones
        // fill page 0 in pages of 6, and the sold-out one is left for page 1.
        var first = store.Db.SearchProducts("", null!, 0, 6, null, null, true);
        var second = store.Db.SearchProducts("", null!, 1, 6, null, null, true);

        Assert.Equal((6, true), (first.Items.Count, first.HasMore));
        Assert.Equal([soldOut], Ids(second));
        Assert.False(second.HasMore);
    }

    [Fact]
    public void CashSaleWithChangeLeftLowersStockAndPostsBalancedEntries()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1250, 5);
        var cashier = store.Staff(ShopSection.Cashier);

        // Total is 2 × 1250 = 2500. Paid 3000 with 200 of the change kept, so 300 is handed back.
        var receipt = store.Db.CompleteSaleForUser(Guid.NewGuid(), [new SaleItem(oil, "زيت", 1250, 2)],
            new Payment(PaymentMethod.Cash, 3000) { RetainedChange = 200 }, cashier);

        Assert.Equal((2500L, 300L, cashier.Name), (receipt.Total, receipt.Change, receipt.EmployeeName));
        Assert.Equal(3, store.Stock(oil));
        // Cash holds 3000 received minus 300 returned, which is 2700.
        Assert.Equal(2700, store.Db.CashBalance());
        var trial = store.Db.TrialBalance(TestStore.Today, TestStore.Today);
        Assert.Equal(trial.Sum(line => line.Debit), trial.Sum(line => line.Credit));
        // Credits show as negative closings: 2500 of sales, and the 200 retained change as other
        // income.
        Assert.Equal(-2500, trial.Single(line => line.Account.Code == Accounts.Sales).Closing);
        Assert.Equal(-200, trial.Single(line => line.Account.Code == Accounts.OtherIncome).Closing);
    }

    [Fact]
    public void SaleIsRefusedWholeForAWrongCardAmountShortStockOrNoCashierSection()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 5);
        var rice = store.Product("أرز", 500, 1);
        var cashier = store.Staff(ShopSection.Cashier);
        // Rice has 1 in stock but 2 are asked for. The total is 2000 + 1000 = 3000.
        SaleItem[] items = [new(oil, "زيت", 1000, 2), new(rice, "أرز", 500, 2)];

        // A card payment must equal the total, so 2999 is refused.
        Assert.Throws<ShopException>(() => store.Db.CompleteSaleForUser(Guid.NewGuid(), items, new Payment(PaymentMethod.Card, 2999), cashier));
        // Cash covers the total, but the rice line is short, so the whole sale fails.
        Assert.Throws<ShopException>(() => store.Db.CompleteSaleForUser(Guid.NewGuid(), items, new Payment(PaymentMethod.Cash, 3000), cashier));
        // Staff with only the Inventory section may not sell.
        Assert.Throws<ShopException>(() => store.Sell(store.Staff(ShopSection.Inventory), oil, 1000, 1));
        // Nothing was partly applied: stock is unchanged and no receipt exists.
        Assert.Equal((5, 1), (store.Stock(oil), store.Stock(rice)));
        Assert.Empty(store.Db.ReceiptHistory(null));
    }

    [Fact]
    public void RepeatedRequestReturnsTheStoredReceiptWithoutSellingTwice()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 5);
        var cashier = store.Staff(ShopSection.Cashier);
        var request = Guid.NewGuid();
        SaleItem[] items = [new(oil, "زيت", 1000, 1)];

        var first = store.Db.CompleteSaleForUser(request, items, new Payment(PaymentMethod.Card, 1000), cashier);
        // Same request id a second time: the stored receipt comes back and nothing is sold again.
        var again = store.Db.CompleteSaleForUser(request, items, new Payment(PaymentMethod.Card, 1000), cashier);

        Assert.Equal((first.Number, 1), (again.Number, again.Items.Count));
        Assert.Equal(4, store.Stock(oil));
        // Only one card sale of 1000 reached the card account.
        Assert.Equal(1000, store.Db.AccountPeriod(Accounts.Card, TestStore.Today, TestStore.Today).Closing);
    }

    [Fact]
    public void HeldSaleIsListedReadBackDeletedAndClearedByItsSale()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 5);
        var rice = store.Product("أرز", 500, 5);
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        store.Db.HoldSale(first, [new(oil, "زيت", 1000, 2), new(rice, "أرز", 500, 1)]);
        store.Db.HoldSale(second, [new(rice, "أرز", 500, 3)]);

        var held = store.Db.ListHeldSales().Single(sale => sale.Id == first);
        // Quantity 2 + 1 = 3 pieces. Total 2 × 1000 + 500 = 2500.
        Assert.Equal((3, 2500L), (held.Quantity, held.Total));
        Assert.Equal([oil, rice], store.Db.GetHeldSale(first).Select(item => item.ProductId));
        store.Db.DeleteHeldSale(first);
        // Completing a sale under the held sale's own id removes that held sale.
        store.Db.CompleteSaleForUser(second, store.Db.GetHeldSale(second), new Payment(PaymentMethod.Cash, 1500),
            store.Staff(ShopSection.Cashier));
        Assert.Empty(store.Db.ListHeldSales());
        // Holding reserved no stock: oil stays at 5, and rice drops only by the 3 actually sold.
        Assert.Equal((5, 2), (store.Stock(oil), store.Stock(rice)));
    }

    [Fact]
    public void ReceiptHistoryFindsANumberAndPagesBackwards()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 5);
        var cashier = store.Staff(ShopSection.Cashier);
        var numbers = Enumerable.Range(0, 3).Select(_ => store.Sell(cashier, oil, 1000, 1).Number).ToArray();

        Assert.Equal([numbers[1]], store.Db.ReceiptHistory(numbers[1]).Select(receipt => receipt.Number));
        // Given a receipt number, history lists earlier receipts newest first and leaves out that
        // receipt itself.
        Assert.Equal([numbers[1], numbers[0]], store.Db.ReceiptHistory(null, numbers[2]).Select(receipt => receipt.Number));
        // History rows carry the request id that ReadReceipt looks a receipt up by.
        var details = store.Db.ReadReceipt(store.Db.ReceiptHistory(numbers[0])[0].RequestId)!;
        Assert.Equal((oil, 1), (details.Items[0].ProductId, details.Items[0].Quantity));
    }

    [Fact]
    public void CustomerReturnIsTheManagersAndRestocksAndRefundsUpToWhatWasSold()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 5);
        var manager = store.Manager();
        var sale = store.Sell(manager, oil, 1000, 3);
        SaleReturnLine[] two = [new(oil, "زيت", 1000, 2)];

        // Even with the Cashier and Invoices sections, a non-manager may not take a return.
        Assert.Throws<ShopException>(() => store.Db.ReturnSaleForUser(Guid.NewGuid(), sale.Number, two, PaymentMethod.Cash,
            "تالف", store.Staff(ShopSection.Cashier | ShopSection.Invoices)));
        var refund = store.Db.ReturnSaleForUser(Guid.NewGuid(), sale.Number, two, PaymentMethod.Cash, "تالف", manager);

        Assert.Equal(2000, refund.Total);
        // Stock is 5 − 3 + 2 = 4. Cash is 3000 taken minus 2000 refunded, leaving 1000.
        Assert.Equal((4, 1000L), (store.Stock(oil), store.Db.CashBalance()));
        // Only 1 of the 3 sold remains returnable, so another 2 is refused whatever the payment
        // method.
        Assert.Throws<ShopException>(() => store.Db.ReturnSaleForUser(Guid.NewGuid(), sale.Number, two, PaymentMethod.Card, "تالف", manager));
        Assert.Equal(2, store.Db.SaleReturnedQuantities(sale.Number)[oil]);
    }
}
