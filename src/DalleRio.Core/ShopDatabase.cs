/*
 * Keeps the shop's books in SQLite: it records owner cash deposits and withdrawals, posts balanced
 * double-entry journal entries, and answers journal, ledger, trial balance, business summary and
 * inventory queries. Every public method opens its own connection through Open(). Writes run
 * inside one transaction that the caller of Post commits after its checks pass. List queries
 * return 60-row pages and fetch one extra row so ReadPage can tell whether another page follows.
 * BusinessSchema adds columns to Sales and StockMoves and references Products, so it can only run
 * after Schema has created those tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DalleRio.Core;

public sealed partial class ShopDatabase
{
    /// <summary>
    /// Upper limit for one cash movement; RecordCashMovement rejects any amount above it.
    /// </summary>
    public const long MaxCashCount = 99_999_999_000L;
    /// <summary>
    /// Union of eight section flags.
    /// </summary>
    private const ShopSection StaffSections = ShopSection.Cashier | ShopSection.Inventory | ShopSection.Invoices | ShopSection.Purchases
        | ShopSection.Cash | ShopSection.Accounting | ShopSection.Reports | ShopSection.Overview;
    readonly StoreLicense license;
    const int PageSize = 18;
    const int ApplicationId = 0x534D_504F;
    const int SchemaVersion = 12;
    /// <summary>
    /// Journal's UNIQUE(Source,SourceKey) lets a given source key be posted only once per source.
    /// The JournalLines CHECK repeats Post's rule that each line has exactly one positive side. A
    /// NULL UnitCost in CostLots marks units with no known cost. The partial SupplierInvoice index
    /// lets a supplier have any number of purchases with an empty Reference.
    /// </summary>
    const string BusinessSchema = """
        CREATE TABLE Suppliers (
            Id INTEGER PRIMARY KEY,
            Name TEXT NOT NULL COLLATE NOCASE UNIQUE,
            Phone TEXT NOT NULL
        );
        CREATE TABLE Purchases (
            Number INTEGER PRIMARY KEY AUTOINCREMENT,
            RequestId TEXT NOT NULL UNIQUE,
            SupplierId INTEGER NOT NULL REFERENCES Suppliers(Id),
            Day TEXT NOT NULL,
            Reference TEXT COLLATE NOCASE NOT NULL,
            Method INTEGER NOT NULL CHECK(Method IN (0,1,2)),
            Total INTEGER NOT NULL CHECK(Total>=0)
        );
        CREATE INDEX PurchaseDates ON Purchases(Day,Number);
        CREATE UNIQUE INDEX SupplierInvoice ON Purchases(SupplierId,Reference) WHERE Reference<>'';
        CREATE TABLE PurchaseLines (
            PurchaseNumber INTEGER NOT NULL REFERENCES Purchases(Number),
            ProductId INTEGER NOT NULL REFERENCES Products(Id),
            Name TEXT NOT NULL,
            Quantity INTEGER NOT NULL CHECK(Quantity>0),
            UnitCost INTEGER NOT NULL CHECK(UnitCost>=0),
            PRIMARY KEY(PurchaseNumber,ProductId)
        );
        CREATE TABLE CostLots (
            Id INTEGER PRIMARY KEY,
            ProductId INTEGER NOT NULL REFERENCES Products(Id),
            Remaining INTEGER NOT NULL CHECK(Remaining>=0),
            UnitCost INTEGER CHECK(UnitCost>=0)
        );
        CREATE INDEX AvailableLots ON CostLots(ProductId,Id) WHERE Remaining>0;
        CREATE TABLE Journal (
            Id INTEGER PRIMARY KEY,
            Day TEXT NOT NULL,
            Memo TEXT NOT NULL,
            Source TEXT NOT NULL,
            SourceKey TEXT NOT NULL,
            SupplierId INTEGER REFERENCES Suppliers(Id),
            UNIQUE(Source,SourceKey)
        );
        CREATE INDEX JournalDates ON Journal(Day,Id);
        CREATE INDEX SupplierJournal ON Journal(SupplierId,Id);
        CREATE TABLE JournalLines (
            Id INTEGER PRIMARY KEY,
            EntryId INTEGER NOT NULL REFERENCES Journal(Id),
            Account INTEGER NOT NULL,
            Debit INTEGER NOT NULL CHECK(Debit>=0),
            Credit INTEGER NOT NULL CHECK(Credit>=0),
            CHECK((Debit>0 AND Credit=0) OR (Credit>0 AND Debit=0))
        );
        CREATE INDEX LedgerAccount ON JournalLines(Account,EntryId,Id);
        CREATE INDEX JournalEntryLines ON JournalLines(EntryId);
        ALTER TABLE Sales ADD COLUMN UnpricedUnits INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE StockMoves ADD COLUMN UnpricedUnits INTEGER NOT NULL DEFAULT 0;
        CREATE INDEX SalesByDate ON Sales(substr(SoldAt,1,10));
        CREATE INDEX StockMovesByDate ON StockMoves(substr(RecordedAt,1,10));
        """;
    readonly string path;
    /// <summary>
    /// Shop and Printer are held to a single row by CHECK(Id=1). The Sales CHECK lets method 0 take
    /// more than the total, for example 1000 tendered on a 750 sale, while method 1 must tender
    /// exactly the total.
    /// </summary>
    const string Schema = """
        CREATE TABLE Shop (
            Id INTEGER PRIMARY KEY CHECK(Id=1),
            StoreId TEXT NOT NULL
        );
        CREATE TABLE Products (
            Id INTEGER PRIMARY KEY,
            Name TEXT NOT NULL,
            Category TEXT NOT NULL,
            Barcode TEXT COLLATE NOCASE UNIQUE,
            Price INTEGER NOT NULL CHECK(Price BETWEEN 0 AND 99999999),
            Stock INTEGER NOT NULL CHECK(Stock BETWEEN 0 AND 2147483647),
            Image BLOB
        );
        CREATE INDEX ProductNames ON Products(Name COLLATE NOCASE,Id);
        CREATE INDEX ProductCategories ON Products(Category,Name COLLATE NOCASE,Id);
        CREATE TABLE Sales (
            Number INTEGER PRIMARY KEY AUTOINCREMENT,
            RequestId TEXT NOT NULL UNIQUE,
            SoldAt TEXT NOT NULL,
            StoreName TEXT NOT NULL,
            Total INTEGER NOT NULL CHECK(Total>=0),
            Method INTEGER NOT NULL CHECK(Method IN (0,1)),
            Tendered INTEGER NOT NULL CHECK(Tendered>=Total AND (Method=0 OR Tendered=Total))
        );
        CREATE TABLE SaleLines (
            SaleNumber INTEGER NOT NULL REFERENCES Sales(Number),
            ProductId INTEGER NOT NULL REFERENCES Products(Id),
            Name TEXT NOT NULL,
            Price INTEGER NOT NULL,
            Quantity INTEGER NOT NULL CHECK(Quantity>0),
            PRIMARY KEY(SaleNumber,ProductId)
        );
        CREATE TABLE StockMoves (
            Id INTEGER PRIMARY KEY,
            ProductId INTEGER NOT NULL REFERENCES Products(Id),
            Quantity INTEGER NOT NULL CHECK(Quantity<>0),
            Reason TEXT NOT NULL,
            SaleNumber INTEGER REFERENCES Sales(Number),
            RecordedAt TEXT NOT NULL
        );
        CREATE INDEX StockMovesByProduct ON StockMoves(ProductId,Id);
        CREATE TABLE HeldSales (
            Id TEXT PRIMARY KEY,
            HeldAt TEXT NOT NULL
        );
        CREATE TABLE HeldLines (
            HeldId TEXT NOT NULL REFERENCES HeldSales(Id) ON DELETE CASCADE,
            ProductId INTEGER NOT NULL REFERENCES Products(Id),
            Name TEXT NOT NULL,
            Price INTEGER NOT NULL,
            Quantity INTEGER NOT NULL CHECK(Quantity>0),
            PRIMARY KEY(HeldId,ProductId)
        );
        CREATE TABLE Printer (
            Id INTEGER PRIMARY KEY CHECK(Id=1),
            Queue TEXT NOT NULL,
            Width INTEGER NOT NULL CHECK(Width IN (58,80))
        );
        """;

    /// <summary>
    /// Reads the balance without a transaction, so it reflects whatever is committed at that
    /// moment.
    /// </summary>
    public long CashBalance()
    { using var connection = Open(); return ReadCashBalance(connection); }

    /// <summary>
    /// Deposit debits Cash and credits Equity; Withdrawal does the reverse. A withdrawal of 500
    /// against a recorded balance of 300 is rejected before anything is written.
    /// </summary>
    public void RecordCashMovement(CashMovement movement, long amount, string note)
    {
        // Trimming first means surrounding spaces neither count toward the 180-character limit nor
        // end up in the memo.
        note = note.Trim();
        if (amount is <= 0 or > MaxCashCount) throw new ShopException("اكتب مبلغًا موجبًا في النطاق المسموح.");
        if (note.Length > 180) throw new ShopException("الملاحظة لازم تكون 180 حرف أو أقل.");
        var (debit, credit, source, memo) = movement switch
        {
            CashMovement.Deposit => (Accounts.Cash, Accounts.Equity, "cash-deposit", "إيداع صاحب المحل"),
            CashMovement.Withdrawal => (Accounts.Equity, Accounts.Cash, "cash-withdrawal", "سحب صاحب المحل"),
            _ => throw new ArgumentOutOfRangeException(nameof(movement))
        };
        // The balance is read inside the same transaction that posts, so the check and the write
        // see the same data.
        using var connection = Open(); using var tx = connection.BeginTransaction();
        if (movement == CashMovement.Withdrawal && amount > ReadCashBalance(connection, tx)) throw new ShopException("مبلغ السحب أكبر من رصيد الخزنة المسجّل.");
        var displayMemo = note.Length == 0 ? memo : memo + " · " + note;
        // A fresh GUID key keeps each movement clear of the Source/SourceKey uniqueness rule.
        // Because amount is positive here, Pair always yields two lines and Post always writes an
        // entry.
        Post(connection, tx, Today(), displayMemo, source, NewKey(), null, Pair(debit, credit, amount));
        tx.Commit();
    }

    /// <summary>
    /// Takes the Balance field from ReadCashSnapshot, passing the transaction along when there is
    /// one.
    /// </summary>
    static long ReadCashBalance(SqliteConnection connection, SqliteTransaction? tx = null)
        => ReadCashSnapshot(connection, tx).Balance;

    /// <summary>
    /// delta is the net outflow from the Cash account across the lines. Lines crediting Cash 700
    /// and debiting it 200 give 500, which must not exceed the current balance. A net inflow or
    /// zero passes untouched.
    /// </summary>
    static void EnsureCashAvailable(SqliteConnection connection, SqliteTransaction? tx, IReadOnlyList<JournalLine> lines)
    {
        var delta = lines.Where(line => line.Account == Accounts.Cash).Sum(line => line.Credit - line.Debit);
        if (delta > 0 && delta > ReadCashBalance(connection, tx)) throw new ShopException("المبلغ الخارج أكبر من رصيد الخزنة الحالي.");
    }

    /// <summary>
    /// Requires a set date that is not in the future, a memo of 1 to 200 characters, and every line
    /// on an account that Accounts.All marks Manual. An empty line list passes these checks, but
    /// Post then returns null and the ?? turns that into the "add at least two sides" error.
    /// Returns the new entry's Id.
    /// </summary>
    public long AddJournal(DateOnly day, string memo, IReadOnlyList<JournalLine> lines)
    {
        memo = memo.Trim();
        if (day == default || day > Today() || memo.Length is 0 or > 200
            || lines.Any(line => !Accounts.All.Any(account => account.Code == line.Account && account.Manual)))
            throw new ShopException("اختار التاريخ والحسابات اليدوية واكتب بيان القيد.");
        using var connection = Open(); using var tx = connection.BeginTransaction();
        // Checked before posting, so an entry that would overdraw cash leaves nothing behind when
        // the transaction is disposed uncommitted.
        EnsureCashAvailable(connection, tx, lines);
        var entry = Post(connection, tx, day, memo, "manual", NewKey(), null, lines)
            ?? throw new ShopException("أضف طرفين على الأقل للقيد.");
        tx.Commit(); return entry;
    }

    /// <summary>
    /// Dates are inclusive, and an empty source matches all sources. A non-empty search matches
    /// either the entry Id or a memo substring.
    /// </summary>
    public BusinessPage<JournalEntry> Journal(DateOnly start, DateOnly end, int page, string search = "", string source = "")
    {
        search = search.Trim();
        // A search of "#42" loses the '#', goes through Money.Digits and parses to 42 for the Id
        // match. If parsing fails, number stays 0. SQLite's lower() folds only ASCII letters, so
        // the memo match is case-insensitive only for those.
        long.TryParse(Money.Digits(search.TrimStart('#')), NumberStyles.None,
            CultureInfo.InvariantCulture, out var number);
        using var connection = Open();
        // Days are stored as yyyy-MM-dd text, so BETWEEN on strings follows date order. LIMIT 61
        // is one more than a page.
        using var command = Command(connection, null, """
            SELECT j.Id,j.Day,j.Memo,j.Source,(SELECT SUM(Debit) FROM JournalLines WHERE EntryId=j.Id)
            FROM Journal j WHERE j.Day BETWEEN $start AND $end
                AND ($source='' OR j.Source=$source)
                AND ($search='' OR j.Id=$id OR instr(lower(j.Memo),lower($search))>0)
            ORDER BY j.Day DESC,j.Id DESC LIMIT 61 OFFSET $offset
            """, ("$start", Day(start)), ("$end", Day(end)), ("$offset", Offset(page)),
            ("$source", source), ("$search", search), ("$id", number));
        return ReadPage(command, ReadJournal);
    }

    /// <summary>
    /// Returns null when no entry has that Id.
    /// </summary>
    public JournalEntry? ReadJournalEntry(long id)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT Id,Day,Memo,Source,(SELECT SUM(Debit) FROM JournalLines WHERE EntryId=Journal.Id)
            FROM Journal WHERE Id=$id
            """, ("$id", id));
        using var row = command.ExecuteReader();
        return row.Read() ? ReadJournal(row) : null;
    }

    /// <summary>
    /// The last value is the sum of debits, which equals the sum of credits for anything Post
    /// wrote.
    /// </summary>
    static JournalEntry ReadJournal(SqliteDataReader row)
        => new(row.GetInt64(0), row.GetString(1), row.GetString(2), row.GetString(3), row.GetInt64(4));

    /// <summary>
    /// Lines come back in insertion order; an unknown entry gives an empty list.
    /// </summary>
    public IReadOnlyList<JournalLine> JournalDetails(long entry)
    {
        using var connection = Open();
        using var command = Command(connection, null, "SELECT Account,Debit,Credit FROM JournalLines WHERE EntryId=$entry ORDER BY Id",
            ("$entry", entry));
        return ReadRows(command, row => new JournalLine(row.GetInt32(0), row.GetInt64(1), row.GetInt64(2)));
    }

    /// <summary>
    /// The running balance (debit minus credit) is computed over every line up to end, including
    /// those before start, and the start filter is applied afterward. So a debit of 100 on day 1
    /// and a credit of 30 on day 5, viewed from day 3, shows only the day-5 row with Balance 70.
    /// Rows are returned newest first.
    /// </summary>
    public BusinessPage<LedgerLine> Ledger(int account, DateOnly start, DateOnly end, int page)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            WITH activity AS (
                SELECT j.Id,j.Day,j.Memo,l.Debit,l.Credit,l.Id AS LineId,
                    SUM(l.Debit-l.Credit) OVER (ORDER BY j.Day,j.Id,l.Id ROWS UNBOUNDED PRECEDING) AS Balance
                FROM JournalLines l JOIN Journal j ON l.EntryId=j.Id WHERE l.Account=$account AND j.Day<=$end
            )
            SELECT Id,Day,Memo,Debit,Credit,Balance FROM activity WHERE Day>=$start
            ORDER BY Day DESC,Id DESC,LineId DESC LIMIT 61 OFFSET $offset
            """, ("$account", account), ("$start", Day(start)), ("$end", Day(end)), ("$offset", Offset(page)));
        return ReadPage(command, ReadLedger);
    }

    /// <summary>
    /// Opening is the net of lines before start. Debit and Credit cover start through end. Closing
    /// is Opening plus Debit minus Credit in a checked context, so an overflow throws instead of
    /// wrapping. Output follows the order of Accounts.All. Accounts with no lines get zeros from
    /// the default tuple, and codes missing from Accounts.All are dropped.
    /// </summary>
    public IReadOnlyList<TrialLine> TrialBalance(DateOnly start, DateOnly end)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT l.Account, SUM(CASE WHEN j.Day<$start THEN l.Debit-l.Credit ELSE 0 END),
                SUM(CASE WHEN j.Day>=$start THEN l.Debit ELSE 0 END),
                SUM(CASE WHEN j.Day>=$start THEN l.Credit ELSE 0 END)
            FROM JournalLines l JOIN Journal j ON l.EntryId=j.Id WHERE j.Day<=$end GROUP BY l.Account
            """, ("$start", Day(start)), ("$end", Day(end)));
        // GROUP BY returns one row per account, so the dictionary keys cannot collide.
        var balances = ReadRows(command, row => (Account: row.GetInt32(0), Opening: row.GetInt64(1),
            Debit: row.GetInt64(2), Credit: row.GetInt64(3))).ToDictionary(row => row.Account);
        return Accounts.All.Select(account =>
        {
            var value = balances.TryGetValue(account.Code, out var found) ? found : default;
            return new TrialLine(account, value.Opening, value.Debit, value.Credit, checked(value.Opening + (value.Debit - value.Credit)));
        }).ToArray();
    }

    /// <summary>
    /// Works like one TrialBalance row. Because the aggregate has no GROUP BY, it always returns
    /// one row, and COALESCE turns a no-activity account into zeros. First throws if the code is
    /// not in Accounts.All.
    /// </summary>
    public TrialLine AccountPeriod(int account, DateOnly start, DateOnly end)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT COALESCE(SUM(CASE WHEN j.Day<$start THEN l.Debit-l.Credit ELSE 0 END),0),
                COALESCE(SUM(CASE WHEN j.Day>=$start THEN l.Debit ELSE 0 END),0),
                COALESCE(SUM(CASE WHEN j.Day>=$start THEN l.Credit ELSE 0 END),0)
            FROM JournalLines l JOIN Journal j ON l.EntryId=j.Id WHERE l.Account=$account AND j.Day<=$end
            """, ("$account", account), ("$start", Day(start)), ("$end", Day(end)));
        using var row = command.ExecuteReader(); row.Read();
        var opening = row.GetInt64(0);
        var debit = row.GetInt64(1);
        var credit = row.GetInt64(2);
        return new TrialLine(Accounts.All.First(item => item.Code == account), opening, debit, credit, checked(opening + (debit - credit)));
    }

    /// <summary>
    /// An empty list returns null and writes nothing. Otherwise it needs 2 to 100 lines, each with
    /// exactly one positive side (the == chain is true when both sides are zero or both non-zero),
    /// and total debits equal to total credits. For example, a debit of 500 against credits of 300
    /// and 200 passes. The lines join the caller's transaction, and a repeated source and key fails
    /// on the Journal unique constraint.
    /// </summary>
    static long? Post(SqliteConnection connection, SqliteTransaction tx, DateOnly day, string memo, string source,
        string sourceKey, long? supplier, IReadOnlyList<JournalLine> lines)
    {
        if (lines.Count == 0) return null;
        if (lines.Count is < 2 or > 100 || lines.Any(line => line.Debit < 0 || line.Credit < 0 || line.Debit == 0 == (line.Credit == 0))
            || lines.Sum(line => line.Debit) != lines.Sum(line => line.Credit))
            throw new ShopException("القيد لازم يكون متوازن، وكل سطر له مبلغ مدين أو دائن.");
        var entry = ScalarLong(connection, tx, """
            INSERT INTO Journal(Day,Memo,Source,SourceKey,SupplierId)
            VALUES ($day,$memo,$source,$key,$supplier) RETURNING Id
            """, ("$day", Day(day)), ("$memo", memo), ("$source", source), ("$key", sourceKey), ("$supplier", supplier));
        foreach (var line in lines)
            Execute(connection, tx, "INSERT INTO JournalLines(EntryId,Account,Debit,Credit) VALUES($id,$account,$debit,$credit)",
                ("$id", entry), ("$account", line.Account), ("$debit", line.Debit), ("$credit", line.Credit));
        return entry;
    }

    /// <summary>
    /// Period figures come from journal lines dated start through end. The liquid CTE nets accounts
    /// 110 and 120 within each entry before splitting inflow from outflow, so an entry moving 200
    /// between those two accounts nets 0 and counts on neither side. The CostLots figures and the
    /// account 210 balance ignore the dates and cover all rows. Sales and stock moves are dated by
    /// the first ten characters of their timestamps, the same expressions the SalesByDate and
    /// StockMovesByDate indexes use. The last column repeats account 410 alone as SalesRevenue.
    /// </summary>
    public BusinessSummary BusinessTotals(DateOnly start, DateOnly end)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            WITH period AS (
                SELECT j.Id,l.Account,l.Debit,l.Credit FROM Journal j JOIN JournalLines l ON l.EntryId=j.Id
                WHERE j.Day BETWEEN $start AND $end
            ), liquid AS (
                SELECT SUM(Debit-Credit) AS Net FROM period WHERE Account IN (110,120) GROUP BY Id
            )
            SELECT
                COALESCE(SUM(CASE WHEN Account IN (410,420) THEN Credit-Debit ELSE 0 END),0),
                COALESCE(SUM(CASE WHEN Account=510 THEN Debit-Credit ELSE 0 END),0),
                COALESCE(SUM(CASE WHEN Account IN (520,530) THEN Debit-Credit ELSE 0 END),0),
                (SELECT COALESCE(SUM(UnpricedUnits),0) FROM Sales WHERE substr(SoldAt,1,10) BETWEEN $start AND $end) +
                (SELECT COALESCE(SUM(UnpricedUnits),0) FROM StockMoves WHERE SaleNumber IS NULL AND substr(RecordedAt,1,10) BETWEEN $start AND $end),
                (SELECT COUNT(*) FROM Sales WHERE substr(SoldAt,1,10) BETWEEN $start AND $end),
                (SELECT COALESCE(SUM(Total),0) FROM Purchases WHERE Day BETWEEN $start AND $end) -
                (SELECT COALESCE(SUM(Total),0) FROM PurchaseReturns WHERE substr(ReturnedAt,1,10) BETWEEN $start AND $end),
                (SELECT COALESCE(SUM(MAX(Net,0)),0) FROM liquid),
                (SELECT COALESCE(SUM(MAX(-Net,0)),0) FROM liquid),
                (SELECT COALESCE(SUM(Remaining*UnitCost),0) FROM CostLots WHERE Remaining>0),
                (SELECT COALESCE(SUM(Remaining),0) FROM CostLots WHERE Remaining>0 AND UnitCost IS NULL),
                (SELECT COALESCE(SUM(Credit-Debit),0) FROM JournalLines WHERE Account=210),
                COALESCE(SUM(CASE WHEN Account=410 THEN Credit-Debit ELSE 0 END),0)
            FROM period
            """, ("$start", Day(start)), ("$end", Day(end)));
        // An aggregate over period with no GROUP BY yields exactly one row even when the period is
        // empty.
        using var row = command.ExecuteReader(); row.Read();
        return new BusinessSummary(row.GetInt64(0), row.GetInt64(1), row.GetInt64(2), row.GetInt64(3), row.GetInt64(4), row.GetInt64(5),
            row.GetInt64(6), row.GetInt64(7), row.GetInt64(8), row.GetInt64(9), row.GetInt64(10)) { SalesRevenue = row.GetInt64(11) };
    }

    /// <summary>
    /// A zero amount gives no lines, which Post treats as nothing to post.
    /// </summary>
    static JournalLine[] Pair(int debit, int credit, long amount) => amount == 0 ? [] :
        [new(debit, amount, 0), new(credit, 0, amount)];
    /// <summary>
    /// Uses the machine's local clock, so "today" follows its time zone.
    /// </summary>
    static DateOnly Today() => DateOnly.FromDateTime(DateTime.Now);
    /// <summary>
    /// Invariant formatting keeps the stored text independent of the user's culture and sortable.
    /// </summary>
    static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    static string NewKey() => Guid.NewGuid().ToString("N");
    static string Key(long number) => number.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A negative page is treated as page 0; page 2 skips 120 rows.
    /// </summary>
    static long Offset(int page) => 60L * Math.Max(0, page);
    static List<T> ReadRows<T>(SqliteCommand command, Func<SqliteDataReader, T> map)
    {
        using var row = command.ExecuteReader(); var rows = new List<T>();
        while (row.Read()) rows.Add(map(row)); return rows;
    }
    /// <summary>
    /// Expects a query limited to 61 rows. The 61st row is only a marker: it is removed, and its
    /// presence sets the more flag.
    /// </summary>
    static BusinessPage<T> ReadPage<T>(SqliteCommand command, Func<SqliteDataReader, T> map)
    {
        var rows = ReadRows(command, map);
        var more = rows.Count > 60;
        if (more) rows.RemoveAt(60);
        return new(rows, more);
    }
    static LedgerLine ReadLedger(SqliteDataReader row)
        => new(row.GetInt64(0), row.GetString(1), row.GetString(2), row.GetInt64(3), row.GetInt64(4), row.GetInt64(5));
    /// <summary>
    /// Counts all products, those with stock from 1 to 3, and those with none. Lots with a NULL
    /// UnitCost add nothing to the value, since their product is NULL and SUM skips NULLs.
    /// </summary>
    public InventorySummary InventoryOverview()
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT COUNT(*),
                COALESCE(SUM(CASE WHEN Stock BETWEEN 1 AND 3 THEN 1 ELSE 0 END),0),
                COALESCE(SUM(CASE WHEN Stock=0 THEN 1 ELSE 0 END),0),
                COALESCE((SELECT SUM(Remaining*UnitCost) FROM CostLots WHERE Remaining>0),0)
            FROM Products
            """);
        using var row = command.ExecuteReader(); row.Read();
        return new(row.GetInt64(0), row.GetInt64(1), row.GetInt64(2), row.GetInt64(3));
    }
}
