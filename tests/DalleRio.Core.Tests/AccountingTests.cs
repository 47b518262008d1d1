namespace DalleRio.Core.Tests;

public class AccountingTests
{
    static readonly DateOnly Today = TestStore.Today;

    [Fact]
    public void DrawerTakesDepositsAndRefusesWithdrawalsBeyondItsBalance()
    {
        using var store = new TestStore();
        store.Db.RecordCashMovement(CashMovement.Deposit, 5000, "رأس مال");

        // The drawer holds 5000, so withdrawing 5001 would take it negative.
        Assert.Throws<ShopException>(() => store.Db.RecordCashMovement(CashMovement.Withdrawal, 5001, ""));
        store.Db.RecordCashMovement(CashMovement.Withdrawal, 1500, "");

        Assert.Equal(3500, store.Db.CashBalance());
        var ledger = store.Db.Ledger(Accounts.Cash, Today, Today, 0).Rows;
        // Rows come newest first. The balance runs 5000 after the deposit, then 5000 - 1500 =
        // 3500.
        Assert.Equal([(0L, 1500L, 3500L), (5000L, 0L, 5000L)], ledger.Select(line => (line.Debit, line.Credit, line.Balance)));
        // The memo joins the movement's fixed label to the note with " · ".
        Assert.Equal("إيداع صاحب المحل · رأس مال", ledger[1].Memo);
    }

    [Fact]
    public void CashCountIsTakenAgainstASnapshotAndOnlyTheNewestShortageIsSettled()
    {
        using var store = new TestStore();
        var manager = store.Manager();
        store.Db.RecordCashMovement(CashMovement.Deposit, 10000, "");
        var snapshot = store.Db.CashSnapshot();
        var first = store.Db.RecordCashCount(manager, Guid.NewGuid(), snapshot, 9500, "");
        store.Db.RecordCashMovement(CashMovement.Deposit, 1000, "");

        // The 1000 deposit made the old snapshot stale, so a count against it is refused.
        Assert.Throws<ShopException>(() => store.Db.RecordCashCount(manager, Guid.NewGuid(), snapshot, 9500, ""));
        Assert.Throws<ShopException>(() => store.Db.SettleCashCount(manager, first, "عجز"));
        var second = store.Db.RecordCashCount(store.Staff(ShopSection.Cash), Guid.NewGuid(), store.Db.CashSnapshot(), 10800, "");
        // Only the newest count can be settled, so the first one stays refused.
        Assert.Throws<ShopException>(() => store.Db.SettleCashCount(manager, first, "عجز"));
        // Cash-section staff may record a count but not settle it.
        Assert.Throws<ShopException>(() => store.Db.SettleCashCount(store.Staff(ShopSection.Cash), second, "عجز"));
        var entry = store.Db.SettleCashCount(manager, second, "عجز");

        // Drawer held 11000 and 10800 was counted: a -200 difference. Settling brings cash to
        // 10800, books 200 as expense and leaves the count unsettleable.
        Assert.Equal(10800, store.Db.CashBalance());
        Assert.Equal(200, store.Db.AccountPeriod(Accounts.Expenses, Today, Today).Closing);
        var newest = store.Db.CashCounts(Today, Today, 0).Rows[0];
        Assert.Equal((second, entry, -200L, false), (newest.Id, newest.SettlementEntry, newest.Difference, newest.CanSettle));
    }

    [Fact]
    public void JournalIsSearchedByNumberMemoAndSource()
    {
        using var store = new TestStore();
        store.Db.RecordCashMovement(CashMovement.Deposit, 5000, "رأس مال");
        store.Db.RecordCashMovement(CashMovement.Withdrawal, 1000, "مصاريف نقل");
        var withdrawal = store.Db.Journal(Today, Today, 0).Rows.Single(entry => entry.Source == "cash-withdrawal");

        Assert.Equal(withdrawal, Assert.Single(store.Db.Journal(Today, Today, 0, "#" + withdrawal.Id).Rows));
        Assert.Equal(withdrawal, Assert.Single(store.Db.Journal(Today, Today, 0, "نقل").Rows));
        Assert.Equal("cash-deposit", Assert.Single(store.Db.Journal(Today, Today, 0, "", "cash-deposit").Rows).Source);
        // Lines come debit first, then credit, each for the full 1000.
        Assert.Equal([new JournalLine(310, 1000, 0), new JournalLine(110, 0, 1000)], store.Db.JournalDetails(withdrawal.Id));
    }

    [Fact]
    public void TrialBalanceBalancesAndProfitFollowsThePeriodsEntries()
    {
        using var store = new TestStore();
        // Yesterday's entry counts only as opening balance for today's period.
        store.Db.AddJournal(Today.AddDays(-1), "رأس المال", [new(Accounts.Cash, 10000, 0), new(Accounts.Equity, 0, 10000)]);
        var oil = store.Product("زيت", 1000, 10);
        store.Db.ValueOpeningStock(oil, 400);
        store.Sell(store.Staff(ShopSection.Cashier), oil, 1000, 3);
        store.Db.AddJournal(Today, "كهرباء", [new(Accounts.Expenses, 500, 0), new(Accounts.Cash, 0, 500)]);

        var totals = store.Db.BusinessTotals(Today, Today);
        var trial = store.Db.TrialBalance(Today, Today);
        var cash = store.Db.AccountPeriod(Accounts.Cash, Today, Today);

        // Revenue is 3 × 1000 = 3000 and cost is 3 × 400 = 1200. Profit is 3000 - 1200 - 500 =
        // 1300.
        Assert.Equal((3000L, 1200L, 500L, 1300L, 1L), (totals.Revenue, totals.KnownCost, totals.Expenses, totals.KnownProfit, totals.SalesCount));
        // Debits equal credits, and openings and closings each sum to zero.
        Assert.Equal((trial.Sum(line => line.Debit), 0L, 0L), (trial.Sum(line => line.Credit), trial.Sum(line => line.Opening), trial.Sum(line => line.Closing)));
        // Cash opening is 10000. Adding the 3000 sale and taking the 500 bill gives 12500.
        Assert.Equal((10000L, 3000L, 500L, 12500L), (cash.Opening, cash.Debit, cash.Credit, cash.Closing));
    }

    [Fact]
    public void ManualEntryNeedsManualAccountsABalanceAndNoFutureDate()
    {
        using var store = new TestStore();
        JournalLine[] balanced = [new(Accounts.Bank, 100, 0), new(Accounts.Equity, 0, 100)];

        // Sales is not open to manual entries; the next two cases are unbalanced (100 against 90)
        // and future-dated.
        Assert.Throws<ShopException>(() => store.Db.AddJournal(Today, "بيع", [new(Accounts.Bank, 100, 0), new(Accounts.Sales, 0, 100)]));
        Assert.Throws<ShopException>(() => store.Db.AddJournal(Today, "ناقص", [new(Accounts.Bank, 100, 0), new(Accounts.Equity, 0, 90)]));
        Assert.Throws<ShopException>(() => store.Db.AddJournal(Today.AddDays(1), "بكرة", balanced));
        // None of the refused entries left anything behind.
        Assert.Empty(store.Db.Journal(Today.AddDays(-1), Today.AddDays(1), 0).Rows);
        Assert.Equal("manual", store.Db.ReadJournalEntry(store.Db.AddJournal(Today, "إيداع بنكي", balanced))!.Source);
    }

    [Fact]
    public void EveryReportGivesTheDaysRow()
    {
        using var store = new TestStore();
        var oil = store.Product("زيت", 1000, 5, category: "زيوت وسمن");
        var supplier = store.Db.AddSupplier("الأمل", "", 0);
        // Purchases report 2 × 300 = 600. Stock goes 5 + 2 - 1 = 6.
        store.Db.ReceivePurchase(Guid.NewGuid(), supplier, "", PurchaseMethod.Credit, [new PurchaseItem(oil, 2, 300)]);
        var cashier = store.Staff(ShopSection.Cashier);
        store.Sell(cashier, oil, 1000, 1);
        var day = Today.ToString("yyyy-MM-dd");
        var expected = new Dictionary<ReportKind, ReportRow>
        {
            [ReportKind.Sales] = new(day, "", 1, 1000, 1000),
            [ReportKind.Stock] = new("زيت", "زيوت وسمن", 6, 600, 4),
            [ReportKind.Purchases] = new(day, "", 1, 600, 600),
            [ReportKind.CashFlow] = new(day, "", 1, 1000, 0),
            [ReportKind.EmployeeSales] = new(cashier.Name, cashier.Employee!.Id.ToString(), 1, 1000, 1000),
        };

        // Every ReportKind must have an expected row, or the dictionary lookup throws.
        foreach (var kind in Enum.GetValues<ReportKind>())
            Assert.Equal(expected[kind], Assert.Single(store.Db.Report(kind, Today, Today, 0).Rows));
    }

    [Fact]
    public void ReceiptStoreNameIsTheManagersAndShowsOnTheNextReceipt()
    {
        using var store = new TestStore();
        var manager = store.Manager();
        var cashier = store.Staff(ShopSection.Cashier);
        var oil = store.Product("زيت", 1000, 5);

        Assert.Equal(TestStore.License.StoreName, store.Db.ReceiptStoreName());
        Assert.Throws<ShopException>(() => store.Db.SaveReceiptStoreName("محل تاني", cashier));
        // Only a manager may rename the store; surrounding spaces are trimmed.
        store.Db.SaveReceiptStoreName("  سوبر ماركت النور  ", manager);

        Assert.Equal("سوبر ماركت النور", store.Sell(cashier, oil, 1000, 1).StoreName);
    }

    [Fact]
    public void PrinterSettingsAreSavedAndABadWidthIsRefused()
    {
        using var store = new TestStore();
        var settings = new PrinterSettings("XP-80", 58, CashDrawerMode.Serial, "COM3", 19200, 1);

        // With nothing saved, the printer has an empty name and width 80.
        Assert.Equal(new PrinterSettings("", 80), store.Db.Printer());
        store.Db.SavePrinter(settings);

        Assert.Equal(settings, store.Db.Printer());
        // Width 72 is refused. A serial drawer needs a port name.
        Assert.Throws<ShopException>(() => store.Db.SavePrinter(settings with { Width = 72 }));
        Assert.Throws<ShopException>(() => store.Db.SavePrinter(settings with { DrawerPort = "" }));
    }
}
