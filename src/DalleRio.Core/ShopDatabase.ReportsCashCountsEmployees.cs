using Microsoft.Data.Sqlite;
using System;
using System.Data.Common;

namespace DalleRio.Core
{
    public sealed partial class ShopDatabase
    {
        /// <summary>
        /// Picks one SQL text per ReportKind, and every kind returns the same five columns: two
        /// text values, then three integers. Dates are compared against the first ten characters of
        /// stored timestamps, so start and end both count as whole days. EmployeeSales groups
        /// linked sales by EmployeeId and unlinked ones by their stored EmployeeName, so different
        /// free-text names stay separate rows, and it does not subtract returns. Stock ignores the
        /// date range. Its fourth column values only lots with a known UnitCost, and its fifth
        /// counts remaining units in lots whose cost is NULL.
        /// </summary>
        public BusinessPage<ReportRow> Report(ReportKind kind, DateOnly start, DateOnly end, int page)
        {
            // Sales and Purchases build their day list as a UNION of days that have activity and
            // days that have returns. A day with only a 500 return still appears, with count 0 and
            // a net total of -500. CashFlow first nets each journal entry across accounts 110 and
            // 120 and drops entries that net to zero. It then splits each day's remaining entries
            // into a positive side and a negative side with scalar MAX. An entry with +300 on one
            // account and -100 on the other nets 200 and adds 200 to the first sum.
            var sql = kind switch
            {
                ReportKind.Sales => @"WITH days AS (
    SELECT substr(SoldAt,1,10) AS Day FROM Sales WHERE substr(SoldAt,1,10) BETWEEN $start AND $end
    UNION SELECT substr(ReturnedAt,1,10) FROM SaleReturns WHERE substr(ReturnedAt,1,10) BETWEEN $start AND $end
)
SELECT d.Day,'',
    COALESCE((SELECT COUNT(*) FROM Sales WHERE substr(SoldAt,1,10)=d.Day),0),
    COALESCE((SELECT SUM(Total) FROM Sales WHERE substr(SoldAt,1,10)=d.Day),0)-
        COALESCE((SELECT SUM(Total) FROM SaleReturns WHERE substr(ReturnedAt,1,10)=d.Day),0),
    COALESCE((SELECT SUM(CASE WHEN Method=0 THEN Total ELSE 0 END) FROM Sales WHERE substr(SoldAt,1,10)=d.Day),0)-
        COALESCE((SELECT SUM(Total) FROM SaleReturns WHERE substr(ReturnedAt,1,10)=d.Day AND Method=0),0)
FROM days d ORDER BY d.Day DESC",
                ReportKind.EmployeeSales => @"SELECT COALESCE(e.Name,s.EmployeeName,'بدون موظف'),COALESCE(CAST(e.Id AS TEXT),''),COUNT(*),SUM(s.Total),
    SUM(CASE WHEN s.Method=0 THEN s.Total ELSE 0 END)
FROM Sales s LEFT JOIN Employees e ON e.Id=s.EmployeeId
WHERE substr(s.SoldAt,1,10) BETWEEN $start AND $end
GROUP BY s.EmployeeId,CASE WHEN s.EmployeeId IS NULL THEN s.EmployeeName END
ORDER BY s.EmployeeId IS NULL,s.EmployeeName IS NULL,SUM(s.Total) DESC,e.Name,s.EmployeeId",
                ReportKind.Stock => @"SELECT p.Name,p.Category,p.Stock,
       COALESCE((SELECT SUM(Remaining*UnitCost) FROM CostLots WHERE ProductId=p.Id AND Remaining>0),0),
       COALESCE((SELECT SUM(Remaining) FROM CostLots WHERE ProductId=p.Id AND Remaining>0 AND UnitCost IS NULL),0)
FROM Products p ORDER BY p.Stock,p.Name,p.Id",
                ReportKind.Purchases => @"WITH days AS (
    SELECT Day FROM Purchases WHERE Day BETWEEN $start AND $end
    UNION SELECT substr(ReturnedAt,1,10) FROM PurchaseReturns WHERE substr(ReturnedAt,1,10) BETWEEN $start AND $end
)
SELECT d.Day,'',
    COALESCE((SELECT COUNT(*) FROM Purchases WHERE Day=d.Day),0),
    COALESCE((SELECT SUM(Total) FROM Purchases WHERE Day=d.Day),0)-
        COALESCE((SELECT SUM(Total) FROM PurchaseReturns WHERE substr(ReturnedAt,1,10)=d.Day),0),
    COALESCE((SELECT SUM(Total) FROM Purchases WHERE Day=d.Day AND Method=2),0)-
        COALESCE((SELECT SUM(Total) FROM PurchaseReturns WHERE substr(ReturnedAt,1,10)=d.Day AND Method=2),0)
FROM days d ORDER BY d.Day DESC",
                ReportKind.CashFlow => @"WITH liquid AS (
    SELECT j.Id,j.Day,SUM(l.Debit-l.Credit) AS Net FROM Journal j JOIN JournalLines l ON l.EntryId=j.Id
    WHERE j.Day BETWEEN $start AND $end AND l.Account IN (110,120) GROUP BY j.Id
)
SELECT Day,'',COUNT(*),SUM(MAX(Net,0)),SUM(MAX(-Net,0))
FROM liquid WHERE Net<>0 GROUP BY Day ORDER BY Day DESC",
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
            using var connection = Open();
            // The LIMIT/OFFSET clause is appended after each kind's ORDER BY, so paging follows
            // that kind's ordering. Offset(page) turns the page number into a row offset.
            using var command = Command(connection, null, sql + " LIMIT 61 OFFSET $offset",
                ("$start", Day(start)), ("$end", Day(end)), ("$offset", Offset(page)));
            // Columns are read by position, so any new ReportKind must return exactly these five
            // columns in this order and types.
            return ReadPage(command, row => new ReportRow(row.GetString(0), row.GetString(1),
                row.GetInt64(2), row.GetInt64(3), row.GetInt64(4)));
        }

        /// <summary>
        /// Adds cost tracking to SaleLines and creates the sale and purchase return tables, leaving
        /// the schema at version 9.
        /// </summary>
        static void UpgradeReturns(SqliteConnection connection, SqliteTransaction transaction)
        {
            // The UPDATE runs after the ALTERs. Existing lines get KnownCost 0 from the default
            // and all of their units marked as unpriced. Each return line table has a primary key
            // on (ReturnId, ProductId), so a product appears at most once per return. ON DELETE
            // CASCADE removes a return's lines together with the return.
            Execute(connection, transaction, @"ALTER TABLE SaleLines ADD COLUMN KnownCost INTEGER NOT NULL DEFAULT 0 CHECK(KnownCost>=0);
ALTER TABLE SaleLines ADD COLUMN UnpricedQuantity INTEGER NOT NULL DEFAULT 0 CHECK(UnpricedQuantity>=0);
UPDATE SaleLines SET UnpricedQuantity=Quantity;
CREATE TABLE SaleReturns (
    Id INTEGER PRIMARY KEY,
    RequestId TEXT NOT NULL UNIQUE,
    SaleNumber INTEGER NOT NULL REFERENCES Sales(Number),
    ReturnedAt TEXT NOT NULL,
    EmployeeId INTEGER,
    EmployeeName TEXT NOT NULL,
    Total INTEGER NOT NULL CHECK(Total>0),
    Method INTEGER NOT NULL CHECK(Method IN (0,1)),
    Reason TEXT NOT NULL
);
CREATE INDEX SaleReturnsBySale ON SaleReturns(SaleNumber,Id);
CREATE TABLE SaleReturnLines (
    ReturnId INTEGER NOT NULL REFERENCES SaleReturns(Id) ON DELETE CASCADE,
    SaleNumber INTEGER NOT NULL REFERENCES Sales(Number),
    ProductId INTEGER NOT NULL REFERENCES Products(Id),
    Name TEXT NOT NULL,
    Price INTEGER NOT NULL CHECK(Price>=0),
    Quantity INTEGER NOT NULL CHECK(Quantity>0),
    KnownCost INTEGER NOT NULL CHECK(KnownCost>=0),
    UnpricedQuantity INTEGER NOT NULL CHECK(UnpricedQuantity>=0 AND UnpricedQuantity<=Quantity),
    PRIMARY KEY(ReturnId,ProductId)
);
CREATE TABLE PurchaseReturns (
    Id INTEGER PRIMARY KEY,
    RequestId TEXT NOT NULL UNIQUE,
    PurchaseNumber INTEGER NOT NULL REFERENCES Purchases(Number),
    SupplierId INTEGER NOT NULL REFERENCES Suppliers(Id),
    ReturnedAt TEXT NOT NULL,
    EmployeeId INTEGER,
    EmployeeName TEXT NOT NULL,
    Total INTEGER NOT NULL CHECK(Total>0),
    Method INTEGER NOT NULL CHECK(Method IN (0,1,2)),
    Reason TEXT NOT NULL
);
CREATE INDEX PurchaseReturnsByPurchase ON PurchaseReturns(PurchaseNumber,Id);
CREATE TABLE PurchaseReturnLines (
    ReturnId INTEGER NOT NULL REFERENCES PurchaseReturns(Id) ON DELETE CASCADE,
    PurchaseNumber INTEGER NOT NULL REFERENCES Purchases(Number),
    ProductId INTEGER NOT NULL REFERENCES Products(Id),
    Name TEXT NOT NULL,
    Quantity INTEGER NOT NULL CHECK(Quantity>0),
    UnitCost INTEGER NOT NULL CHECK(UnitCost>=0),
    Total INTEGER NOT NULL CHECK(Total>=0),
    PRIMARY KEY(ReturnId,ProductId)
);
CREATE INDEX PurchaseReturnLinesByPurchase ON PurchaseReturnLines(PurchaseNumber,ProductId);
PRAGMA user_version=9;");
        }

        /// <summary>
        /// Creates BusinessSchema and then backfills it from existing rows. Every product with
        /// positive stock gets one cost lot with a NULL unit cost. Each sale's UnpricedUnits
        /// becomes the sum of its line quantities. Each sale with a positive total gets one journal
        /// entry keyed by its number, with a debit line on 110 or 125 depending on Method and a
        /// credit line on 410, both for the sale total.
        /// </summary>
        static void UpgradeBusiness(SqliteConnection connection, SqliteTransaction transaction)
        {
            Execute(connection, transaction, BusinessSchema);
            // The JournalLines inserts rely on the Journal rows inserted just before them, matched
            // by Source 'sale' and SourceKey equal to the sale number cast to text. Zero-total
            // sales have no entry, so they get no lines.
            Execute(connection, transaction, @"INSERT INTO CostLots(ProductId,Remaining,UnitCost) SELECT Id,Stock,NULL FROM Products WHERE Stock>0;
UPDATE Sales SET UnpricedUnits=COALESCE((SELECT SUM(Quantity) FROM SaleLines WHERE SaleNumber=Sales.Number),0);
INSERT INTO Journal(Day,Memo,Source,SourceKey)
SELECT substr(SoldAt,1,10),'بيع #' || Number,'sale',Number FROM Sales WHERE Total>0;
INSERT INTO JournalLines(EntryId,Account,Debit,Credit)
SELECT j.Id, CASE s.Method WHEN 0 THEN 110 ELSE 125 END,s.Total,0
FROM Sales s JOIN Journal j ON j.Source='sale' AND j.SourceKey=CAST(s.Number AS TEXT);
INSERT INTO JournalLines(EntryId,Account,Debit,Credit)
SELECT j.Id,410,0,s.Total
FROM Sales s JOIN Journal j ON j.Source='sale' AND j.SourceKey=CAST(s.Number AS TEXT);
PRAGMA user_version=2;");
        }

        /// <summary>
        /// Adds RetainedChange to Sales and creates CashCounts, leaving version 8. SettlementEntry
        /// is UNIQUE, so one journal entry can settle at most one count.
        /// </summary>
        static void UpgradeCashCounts(SqliteConnection connection, SqliteTransaction tx)
        {
            Execute(connection, tx, @"ALTER TABLE Sales ADD COLUMN RetainedChange INTEGER NOT NULL DEFAULT 0 CHECK(RetainedChange>=0);
CREATE TABLE CashCounts (
    Id INTEGER PRIMARY KEY,
    RequestId TEXT NOT NULL UNIQUE,
    CountedAt TEXT NOT NULL,
    CountedBy TEXT NOT NULL,
    Expected INTEGER NOT NULL,
    Counted INTEGER NOT NULL CHECK(Counted>=0),
    LastCashEntry INTEGER NOT NULL,
    Note TEXT NOT NULL,
    SettlementEntry INTEGER UNIQUE REFERENCES Journal(Id)
);
PRAGMA user_version=8;");
        }

        /// <summary>
        /// Reads outside any transaction. The returned snapshot is what a caller later passes back
        /// to RecordCashCount, so the save can detect cash movement in between.
        /// </summary>
        public CashCountSnapshot CashSnapshot()
        {
            using var connection = Open();
            return ReadCashSnapshot(connection, null);
        }

        /// <summary>
        /// Is idempotent per request Guid: a retry with the same request returns the earlier id
        /// without checking the snapshot again. It requires a session for this store with Cash
        /// access, a count between 0 and MaxCashCount, a non-empty Guid, and a trimmed note of at
        /// most 180 characters. Expected is stored from the caller's snapshot, which at this point
        /// equals the freshly read one.
        /// </summary>
        public long RecordCashCount(ShopSession session, Guid request, CashCountSnapshot snapshot,
            long counted, string note)
        {
            if (session.StoreId != license.StoreId || !session.CanAccess(ShopSection.Cash))
                throw new ShopException("تحتاج صلاحية الخزنة لحفظ الجرد.");
            note = note.Trim();
            if (counted < 0 || counted > MaxCashCount || request == Guid.Empty || note.Length > 180)
                throw new ShopException("راجع المبلغ المعدود والملاحظة.");
            using var connection = Open();
            using var tx = connection.BeginTransaction();
            // COALESCE makes the result 0 when no earlier count used this request.
            var existing = ScalarLong(connection, tx,
                "SELECT COALESCE(MAX(Id),0) FROM CashCounts WHERE RequestId=$request",
                ("$request", request.ToString("D")));
            if (existing != 0) return existing;
            // Compares the current cash balance and last cash entry with the caller's snapshot, so
            // a count is stored only against the balance that was on screen.
            if (ReadCashSnapshot(connection, tx) != snapshot)
                throw new ShopException("رصيد الخزنة اتغيّر. اقفل النافذة وافتح جرد جديد بعد إعادة العدّ.");
            var id = ScalarLong(connection, tx, @"INSERT INTO CashCounts(RequestId,CountedAt,CountedBy,Expected,Counted,LastCashEntry,Note)
VALUES($request,$time,$name,$expected,$counted,$last,$note) RETURNING Id",
                ("$request", request.ToString("D")),
                ("$time", Date(DateTimeOffset.Now)),
                ("$name", session.Name),
                ("$expected", snapshot.Balance),
                ("$counted", counted),
                ("$last", snapshot.LastCashEntry),
                ("$note", note));
            tx.Commit();
            return id;
        }

        /// <summary>
        /// Lists counts within the date range, newest first. The eighth column is true only for the
        /// newest count whose LastCashEntry still equals the highest journal entry with a cash
        /// line, which means no cash movement since that count.
        /// </summary>
        public BusinessPage<CashCount> CashCounts(DateOnly start, DateOnly end, int page)
        {
            using var connection = Open();
            using var command = Command(connection, null, @"SELECT Id,CountedAt,CountedBy,Expected,Counted,Note,SettlementEntry,
    Id=(SELECT MAX(Id) FROM CashCounts) AND LastCashEntry=(
        SELECT COALESCE(MAX(EntryId),0) FROM JournalLines WHERE Account=$cash)
FROM CashCounts WHERE substr(CountedAt,1,10) BETWEEN $start AND $end
ORDER BY Id DESC LIMIT 61 OFFSET $offset",
                ("$cash", Accounts.Cash), ("$start", Day(start)), ("$end", Day(end)),
                ("$offset", Offset(page)));
            return ReadPage(command, row =>
            {
                var expected = row.GetInt64(3); var counted = row.GetInt64(4);
                // SettlementEntry stays NULL until SettleCashCount posts an entry for the count.
                long? settlement = row.IsDBNull(6) ? null : row.GetInt64(6);
                // The final flag also needs no settlement and a nonzero difference. Together with
                // the SQL column, it mirrors the conditions SettleCashCount checks.
                return new CashCount(row.GetInt64(0), ParseDate(row.GetString(1)),
                    row.GetString(2), expected, counted, row.GetString(5), settlement,
                    settlement is null && expected != counted && row.GetBoolean(7));
            });
        }

        /// <summary>
        /// Needs a manager and a reason of 1 to 150 characters after trimming. Only the newest
        /// unsettled count with a difference qualifies, and its stored balance and last entry must
        /// still match the live snapshot. A surplus pairs Cash with OtherIncome, and a shortage
        /// pairs Expenses with Cash, always for the positive amount. For example, expected 1000 and
        /// counted 950 give a difference of -50, so Expenses and Cash are paired for 50.
        /// </summary>
        public long SettleCashCount(ShopSession manager, long countId, string reason)
        {
            RequireManager(manager); reason = reason.Trim();
            if (reason.Length > 150 || reason.Length == 0)
                throw new ShopException("اكتب سبب التسوية في 150 حرف أو أقل.");
            using var connection = Open(); using var tx = connection.BeginTransaction();
            using var command = Command(connection, tx,
                @"SELECT Expected,Counted,LastCashEntry FROM CashCounts
WHERE Id=$id AND SettlementEntry IS NULL AND Id=(SELECT MAX(Id) FROM CashCounts)", ("$id", countId));
            var rows = ReadRows(command, row => (row.GetInt64(0), row.GetInt64(1), row.GetInt64(2)));
            // An empty result covers three cases: an unknown id, a count that is already settled,
            // or a count that is not the newest.
            if (rows.Count == 0 || rows[0].Item1 == rows[0].Item2)
                throw new ShopException("الجرد ده لا يحتاج تسوية أو لم يعد أحدث جرد.");
            var (expected, counted, last) = rows[0];
            if (ReadCashSnapshot(connection, tx) != new CashCountSnapshot(expected, last))
                throw new ShopException("حصلت حركة خزنة بعد الجرد. اعمل جرد جديد قبل التسوية.");
            // checked raises OverflowException instead of wrapping. counted is bounded at entry,
            // but expected is an unbounded ledger sum, and negating long.MinValue would also
            // overflow.
            var difference = checked(counted - expected);
            var memo = difference > 0 ? "زيادة جرد الخزنة" : "عجز جرد الخزنة";
            var lines = difference > 0 ? Pair(Accounts.Cash, Accounts.OtherIncome, difference)
                : Pair(Accounts.Expenses, Accounts.Cash, checked(-difference));
            // Post's nullable result is unwrapped with !.Value, so a null would throw
            // InvalidOperationException here and the transaction would not commit.
            var entry = Post(connection, tx, Today(), $"{memo} #{countId} · {reason}", "cash-count", Key(countId), null, lines)!.Value;
            // Storing the entry marks the count as settled, and the IS NULL filter above then
            // rejects any second settlement.
            Execute(connection, tx, "UPDATE CashCounts SET SettlementEntry=$entry WHERE Id=$id",
                ("$entry", entry), ("$id", countId));
            tx.Commit(); return entry;
        }

        /// <summary>
        /// Balance is debits minus credits on the cash account, and the second value is the highest
        /// entry id with a cash line. Both are 0 on an empty ledger. An aggregate without GROUP BY
        /// always yields one row, so the result of Read is not checked.
        /// </summary>
        static CashCountSnapshot ReadCashSnapshot(SqliteConnection connection, SqliteTransaction? tx)
        {
            using var command = Command(connection, tx,
                "SELECT COALESCE(SUM(Debit-Credit),0),COALESCE(MAX(EntryId),0) FROM JournalLines WHERE Account=$cash",
                ("$cash", Accounts.Cash));
            using var row = command.ExecuteReader();
            row.Read();
            return new CashCountSnapshot(row.GetInt64(0), row.GetInt64(1));
        }

        /// <summary>
        /// Creates Employees with barcodes that are unique and compared case-insensitively, and
        /// adds nullable EmployeeId and EmployeeName columns to Sales, leaving version 3.
        /// </summary>
        static void UpgradeEmployees(SqliteConnection connection, SqliteTransaction transaction)
        {
            Execute(connection, transaction, @"CREATE TABLE Employees (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL,
    Barcode TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Active INTEGER NOT NULL CHECK(Active IN (0,1))
);
ALTER TABLE Sales ADD COLUMN EmployeeId INTEGER REFERENCES Employees(Id);
ALTER TABLE Sales ADD COLUMN EmployeeName TEXT;
PRAGMA user_version=3;");
        }

        /// <summary>
        /// Sorts active employees first, newest first within each group. Only whether an emergency
        /// credential exists is read, never the stored value.
        /// </summary>
        public BusinessPage<Employee> Employees(int page)
        {
            using var connection = Open();
            using var command = Command(connection, null,
                "SELECT Id,Name,Barcode,Active,Sections,EmergencyCredential IS NOT NULL FROM Employees ORDER BY Active DESC,Id DESC\nLIMIT 61 OFFSET $offset",
                ("$offset", Offset(page)));
            return ReadPage(command, ReadEmployee);
        }

        /// <summary>
        /// The input is trimmed and passed through Money.Digits before the lookup. Inactive
        /// employees are also returned, and the result is null when nothing matches.
        /// </summary>
        public Employee? FindEmployeeBarcode(string barcode)
        {
            using var connection = Open();
            using var command = Command(connection, null,
                "SELECT Id,Name,Barcode,Active,Sections,EmergencyCredential IS NOT NULL FROM Employees WHERE Barcode=$barcode",
                ("$barcode", Money.Digits(barcode.Trim())));
            using var rows = command.ExecuteReader();
            return rows.Read() ? ReadEmployee(rows) : null;
        }

        /// <summary>
        /// Validates the name, the section bits and the password options before opening the
        /// database. Once a manager credential exists, or whenever a manager is passed,
        /// RequireManager must succeed. Updates keep the existing barcode, while inserts get a new
        /// one.
        /// </summary>
        public Employee SaveEmployee(long? id, string name, bool active,
            ShopSection sections = ShopSection.Cashier,
            string? emergencyPassword = null, bool removeEmergencyPassword = false,
            ShopSession? manager = null)
        {
            name = name.Trim();
            if (name.Length > 120 || name.Length == 0)
                throw new ShopException("اكتب اسم الموظف بحد أقصى 120 حرف.");
            // At least one section is required, and no bits outside StaffSections are allowed.
            if (sections == ShopSection.None || (sections & ~StaffSections) != 0)
                throw new ShopException("اختار قسم واحد على الأقل من صلاحيات الموظف.");
            if (removeEmergencyPassword && emergencyPassword is not null)
                throw new ShopException("اختار تغيير كلمة سر الطوارئ أو إلغاءها.");
            using var connection = Open(); using var tx = connection.BeginTransaction();
            // Before any manager credential exists and with no manager passed, an employee can be
            // saved without authorization.
            if (ReadManagerCredential(connection, tx) != null || manager != null) RequireManager(manager);
            var credential = emergencyPassword is null ? null : HashPassword(emergencyPassword, 8);
            Employee employee;
            if (id is { } existing)
            {
                // $remove clears the credential. Otherwise a new hash replaces it, and a null
                // $credential keeps the current one. RETURNING yields no row for an unknown id,
                // which throws before commit.
                using var update = Command(connection, tx, @"UPDATE Employees SET Name=$name, Active=$active, Sections=$sections,
    EmergencyCredential=CASE WHEN $remove THEN NULL ELSE COALESCE($credential,EmergencyCredential) END
WHERE Id=$id RETURNING Id,Name,Barcode,Active,Sections,EmergencyCredential IS NOT NULL",
                    ("$name", name), ("$active", active), ("$sections", (int)sections), ("$id", existing), ("$remove", removeEmergencyPassword),
                    ("$credential", credential));
                using var row = update.ExecuteReader();
                if (!row.Read()) throw new ShopException("الموظف ده مش موجود.");
                employee = ReadEmployee(row);
            }
            else
            {
                // The barcode is generated inside the same transaction as the insert and starts
                // with the "99" prefix passed here.
                var barcode = NewBarcode(connection, tx, "99");
                employee = new Employee(ScalarLong(connection, tx,
                    "INSERT INTO Employees(Name,Barcode,Active,Sections,EmergencyCredential)\nVALUES ($name,$barcode,$active,$sections,$credential) RETURNING Id",
                    ("$name", name), ("$barcode", barcode), ("$active", active),
                    ("$sections", (int)sections), ("$credential", credential)), name, barcode, active)
                { Sections = sections, HasEmergencyPassword = credential != null };
            }
            tx.Commit();
            return employee;
        }

        public string? SaleEmployeeName(long? employeeId)
        {
            using var connection = Open(); return SaleEmployeeName(connection, null, employeeId);
        }

        /// <summary>
        /// A sale without an employee is allowed only while there are no active employees.
        /// Otherwise the id must belong to an active employee with the Cashier bit set, and that
        /// employee's name is returned.
        /// </summary>
        static string? SaleEmployeeName(SqliteConnection connection, SqliteTransaction? transaction,
            long? employeeId)
        {
            if (employeeId is null)
            {
                if (ScalarLong(connection, transaction,
                    "SELECT EXISTS(SELECT 1 FROM Employees WHERE Active=1)") != 0)
                    throw new ShopException("امسح باركود الموظف في الكاشير قبل الدفع.");
                return null;
            }
            using var command = Command(connection, transaction,
                "SELECT Name FROM Employees WHERE Id=$id AND Active=1 AND (Sections & $cashier)<>0",
                ("$id", employeeId), ("$cashier", (int)ShopSection.Cashier));
            // ExecuteScalar gives null when no row matches, and that null becomes a ShopException.
            return command.ExecuteScalar() as string ?? throw new ShopException("الحساب ده غير نشط أو معندوش صلاحية الكاشير.");
        }

        /// <summary>
        /// Expects the columns Id, Name, Barcode, Active, Sections and the credential flag in that
        /// order, which all three employee queries select.
        /// </summary>
        static Employee ReadEmployee(SqliteDataReader row) => new(row.GetInt64(0), row.GetString(1),
            row.GetString(2), row.GetBoolean(3)) { Sections = (ShopSection)row.GetInt32(4), HasEmergencyPassword = row.GetBoolean(5) };

        /// <summary>
        /// A NULL cost records units with no known unit cost. The Stock report counts those units
        /// separately and leaves them out of its value column.
        /// </summary>
        static void AddLot(SqliteConnection connection, SqliteTransaction? transaction,
            long product, int quantity, long? cost) => Execute(connection, transaction,
            "INSERT INTO CostLots(ProductId,Remaining,UnitCost) VALUES ($id,$quantity,$cost)",
            ("$id", product), ("$quantity", quantity), ("$cost", cost));
    }
}
