/*
 * Stores printer settings, makes and restores verified copies of the SQLite database, and holds
 * the shared helpers that the other ShopDatabase methods use for connections, commands and row
 * mapping. A backup is copied with the SQLite backup API into a temporary file, checked for
 * identity and integrity, and only then moved into place. A restore first snapshots the live
 * database, then either copies the backup straight over it or upgrades a scratch copy through
 * UpgradeSchema before copying. Every connection comes from Connect, with pooling off, and every
 * statement goes through Command, so parameters and transactions are bound the same way
 * everywhere.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;

namespace DalleRio.Core;

public sealed partial class ShopDatabase
{
    /// <summary>
    /// Checks every field before any write, so a bad setting never reaches the table: width must be
    /// 58 or 80, the baud rate one of five standard speeds, the pin 0 or 1, and serial drawer mode
    /// needs a non-empty port. The upsert keeps one printer row with Id 1, and the positional
    /// VALUES list depends on the Printer table's column order.
    /// </summary>
    public void SavePrinter(PrinterSettings settings)
    {
        if (settings.Width is not (58 or 80) || settings.Queue.Length > 512 ||
            !Enum.IsDefined(typeof(CashDrawerMode), settings.DrawerMode) || settings.DrawerPort.Length > 80 ||
            settings.DrawerMode == CashDrawerMode.Serial && settings.DrawerPort.Length == 0 ||
            settings.DrawerBaudRate is not (9600 or 19200 or 38400 or 57600 or 115200) ||
            settings.DrawerPin is not (0 or 1)) throw new ShopException("اختار مقاس ورق 58 أو 80 مم وطابعة صالحة.");
        using var connection = Open();
        Execute(connection, null,
            """
            INSERT INTO Printer VALUES (1,$queue,$width,$mode,$port,$baud,$pin)
            ON CONFLICT(Id) DO UPDATE SET Queue=excluded.Queue,Width=excluded.Width,
                DrawerMode=excluded.DrawerMode,DrawerPort=excluded.DrawerPort,
                DrawerBaudRate=excluded.DrawerBaudRate,DrawerPin=excluded.DrawerPin
            """,
            ("$queue", settings.Queue), ("$width", settings.Width), ("$mode", (int)settings.DrawerMode),
            ("$port", settings.DrawerPort), ("$baud", settings.DrawerBaudRate),
            ("$pin", settings.DrawerPin));
    }

    public void CreateBackup(string destination)
    {
        // Normalising the path lets the check below catch relative or differently written paths
        // that name the live database or its WAL, shared-memory or journal side files.
        destination = Path.GetFullPath(destination);
        string[] own = [path, path + "-wal", path + "-shm", path + "-journal"];
        if (own.Contains(destination, StringComparer.OrdinalIgnoreCase))
            throw new ShopException("اختار مكان مختلف عن قاعدة البيانات الحالية.");
        // A random suffix keeps parallel backups to the same destination from sharing a temporary
        // file.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var source = Open())
            using (var target = Connect(temporary, SqliteOpenMode.ReadWriteCreate)) source.BackupDatabase(target);
            // The copy is reopened read-only and checked before it replaces the destination, so a
            // failed or corrupt copy never overwrites an earlier good backup.
            using (var check = Connect(temporary, SqliteOpenMode.ReadOnly)) ValidateBackup(check);
            AtomicFiles.MoveReplacing(temporary, destination);
        }
        finally
        {
            // This runs on success too; after the move the temporary file is gone, and File.Delete
            // does nothing for a missing file.
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Returns the path of the snapshot taken of the live database just before it is overwritten,
    /// so the caller can undo the restore.
    /// </summary>
    public string RestoreBackup(string source, ShopSession? manager = null)
    {
        if (string.Equals(Path.GetFullPath(source), path, StringComparison.OrdinalIgnoreCase))
            throw new ShopException("اختار ملف نسخة احتياطية.");
        using SqliteConnection backup = Connect(source, SqliteOpenMode.ReadOnly);
        // Checks the store identity and integrity before anything on disk changes, so a backup
        // from another store is refused without side effects.
        ValidateBackup(backup);
        byte[]? credential;
        // When the current database has a manager credential, a manager session is required, and
        // the credential is written back after the restore so the backup's own credential does not
        // replace it.
        using (var current = Open()) credential = ReadManagerCredential(current, null);
        if (credential is not null || manager is not null) RequireManager(manager);
        string before = Path.Combine(Path.GetDirectoryName(path)!,
            $"before-restore-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.sqlite");
        CreateBackup(before);
        int version = CheckIdentity(backup);
        // The direct copy is used only when no schema upgrade is needed and there is no credential
        // to carry over; every other case goes through the scratch file.
        if (version == SchemaVersion && credential is null)
        {
            using SqliteConnection target = Open();
            backup.BackupDatabase(target);
            return before;
        }

        string migrated = before + ".upgrade";
        try
        {
            // The backup is opened read-only, so upgrades happen on a scratch copy next to the
            // snapshot, and the live database is touched only after that copy passes validation.
            using (var unconverted = Connect(migrated, SqliteOpenMode.ReadWriteCreate))
            {
                backup.BackupDatabase(unconverted);
                // The schema upgrade and the credential write share one transaction, so a failure
                // partway leaves the scratch copy unchanged and nothing is copied to the live
                // file.
                using (var transaction = unconverted.BeginTransaction())
                {
                    UpgradeSchema(unconverted, transaction, version);
                    if (credential is not null) WriteManagerCredential(unconverted, transaction, credential);
                    transaction.Commit();
                }
                ValidateBackup(unconverted);
                using var target = Open();
                unconverted.BackupDatabase(target);
            }
        }
        finally
        {
            File.Delete(migrated);
        }
        return before;
    }

    /// <summary>
    /// Each step runs only when the file's version is below its target and sets user_version
    /// itself, so steps apply in order from the stored version. For example, version 9 runs the
    /// steps for 10, 11 and the last block, and ends at 12.
    /// </summary>
    private static void UpgradeSchema(SqliteConnection connection, SqliteTransaction? transaction, int version)
    {
        if (version < 2) UpgradeBusiness(connection, transaction);
        if (version < 3) UpgradeEmployees(connection, transaction);
        if (version < 4) UpgradeAccess(connection, transaction);
        if (version < 5) Execute(connection, transaction, """
            ALTER TABLE Products ADD COLUMN UnitsPerPack INTEGER NOT NULL DEFAULT 1
                CHECK(UnitsPerPack BETWEEN 1 AND 2147483647);
            PRAGMA user_version=5;
            """);
        if (version < 6) UpgradePurchasePricing(connection, transaction);
        if (version < 7) UpgradeDepartments(connection, transaction);
        if (version < 8) UpgradeCashCounts(connection, transaction);
        if (version < 9) UpgradeReturns(connection, transaction);
        if (version < 10) Execute(connection, transaction, """
            ALTER TABLE Shop ADD COLUMN ReceiptName TEXT;
            CREATE INDEX ProductAvailability ON Products((Stock>0) DESC,Name COLLATE NOCASE,Id);
            PRAGMA user_version=10;
            """);
        if (version < 11)
        {
            // Reads the Printer columns first and adds only the ones that are absent, so this step
            // works on files that already hold some drawer columns.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var table = Command(connection, transaction, "PRAGMA table_info(Printer)"))
            using (var rows = table.ExecuteReader())
            {
                while (rows.Read()) columns.Add(rows.GetString(1));
                // The reader is closed before the ALTER statements run on the same connection and
                // transaction.
                rows.Close();
                if (!columns.Contains("DrawerMode")) Execute(connection, transaction,
                    "ALTER TABLE Printer ADD COLUMN DrawerMode INTEGER NOT NULL DEFAULT 0 CHECK(DrawerMode IN (0,1,2))");
                if (!columns.Contains("DrawerPort")) Execute(connection, transaction,
                    "ALTER TABLE Printer ADD COLUMN DrawerPort TEXT NOT NULL DEFAULT ''");
                if (!columns.Contains("DrawerBaudRate")) Execute(connection, transaction,
                    "ALTER TABLE Printer ADD COLUMN DrawerBaudRate INTEGER NOT NULL DEFAULT 9600");
                if (!columns.Contains("DrawerPin")) Execute(connection, transaction,
                    "ALTER TABLE Printer ADD COLUMN DrawerPin INTEGER NOT NULL DEFAULT 0 CHECK(DrawerPin IN (0,1))");
                Execute(connection, transaction, "PRAGMA user_version=11");
            }
        }
        if (version < SchemaVersion) Execute(connection, transaction, """
            ALTER TABLE Products ADD COLUMN SupplyMode INTEGER NOT NULL DEFAULT 0 CHECK(SupplyMode IN (0,1,2));
            ALTER TABLE Products ADD COLUMN CasesPerPallet INTEGER CHECK(CasesPerPallet BETWEEN 1 AND 2147483647);
            ALTER TABLE Products ADD COLUMN CaseInnerUnits INTEGER CHECK(CaseInnerUnits BETWEEN 1 AND 2147483647);
            ALTER TABLE Products ADD COLUMN SellingUnit TEXT NOT NULL DEFAULT 'عبوة';
            ALTER TABLE Products ADD COLUMN PackingSource TEXT NOT NULL DEFAULT '';
            ALTER TABLE Products ADD COLUMN PackingNotes TEXT NOT NULL DEFAULT '';
            ALTER TABLE PurchaseLines ADD COLUMN PalletCount INTEGER NOT NULL DEFAULT 0 CHECK(PalletCount>=0);
            ALTER TABLE PurchaseLines ADD COLUMN PalletCaseCount INTEGER CHECK(PalletCaseCount>0);
            UPDATE Products SET SupplyMode=2 WHERE UnitsPerPack>1;
            PRAGMA user_version=12;
            """);
    }

    /// <summary>
    /// Adds the Department column and fills it from each product's old Category; categories that
    /// map to an empty string keep the default ''.
    /// </summary>
    private static void UpgradeDepartments(SqliteConnection connection, SqliteTransaction? transaction)
    {
        Execute(connection, transaction, "ALTER TABLE Products ADD COLUMN Department TEXT NOT NULL DEFAULT ''");
        using var query = Command(connection, transaction, "SELECT DISTINCT Category FROM Products");
        // Products are grouped by distinct category, so each mapping costs one UPDATE rather than
        // one per product.
        foreach (string category in ReadRows(query, row => row.GetString(0)))
        {
            string department = ProductDepartments.FromLegacyCategory(category);
            if (department.Length > 0) Execute(connection, transaction,
                "UPDATE Products SET Department=$department WHERE Category=$category",
                ("$department", department), ("$category", category));
        }
        Execute(connection, transaction,
            """
            CREATE INDEX ProductDepartments ON Products(Department,Category,Name COLLATE NOCASE,Id);
            PRAGMA user_version=7;
            """);
    }

    /// <summary>
    /// Used both for incoming backups and for freshly made or upgraded copies; the integrity check
    /// must return the single value "ok" or the file is rejected.
    /// </summary>
    private void ValidateBackup(SqliteConnection connection)
    {
        CheckIdentity(connection);
        using SqliteCommand check = Command(connection, null, "PRAGMA quick_check");
        if (check.ExecuteScalar() as string != "ok") throw new ShopException("النسخة الاحتياطية تالفة.");
    }

    /// <summary>
    /// Returns user_version, which must be between 1 and SchemaVersion. The application id must
    /// match ApplicationId, and the StoreId in Shop row 1 must equal the licensed store id in
    /// lowercase hyphenated "D" form, compared with exact case.
    /// </summary>
    private int CheckIdentity(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        long version = ScalarLong(connection, transaction, "PRAGMA user_version");
        if (ScalarLong(connection, transaction, "PRAGMA application_id") != ApplicationId ||
            version is < 1 or > SchemaVersion) throw new ShopException("الملف مش نسخة DalleRio متوافقة.");
        using SqliteCommand query = Command(connection, transaction, "SELECT StoreId FROM Shop WHERE Id=1");
        if (!string.Equals(query.ExecuteScalar() as string, license.StoreId.ToString("D"), StringComparison.Ordinal))
            throw new ShopException("النسخة الاحتياطية تخص محل تاني.");
        return (int)version;
    }

    private SqliteConnection Open()
        => Connect(path, SqliteOpenMode.ReadWriteCreate);

    private static SqliteConnection Connect(string file, SqliteOpenMode mode)
    {
        // With pooling off, disposing a connection closes the file, so temporary backup files can
        // be deleted or moved right away. DefaultTimeout is three seconds, and ForeignKeys turns
        // on foreign-key enforcement for every connection.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = mode,
            ForeignKeys = true,
            DefaultTimeout = 3,
            Pooling = false
        }.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            // Disposes the unopened connection before rethrowing, so a failed open leaves no
            // handle behind.
            connection.Dispose();
            throw;
        }
    }

    private static void ValidateCart(Guid id, IReadOnlyList<SaleItem> items)
    {
        // A cart is rejected if it has a blank id, no items or more than 1000 items, a bad product
        // id, a quantity outside 1 to 100000, a price outside 0 to Money.MaxPrice, or a name that
        // is blank or over 120 characters. It is also rejected if a product appears twice: ids 4,
        // 7, 4 give 2 distinct ids for 3 items.
        if (id == Guid.Empty || items.Count is 0 or > 1000 ||
            items.Any(item => item.ProductId <= 0 || item.Quantity is <= 0 or > 100_000 ||
                item.UnitPrice is < 0 or > Money.MaxPrice ||
                string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 120) ||
            items.Select(item => item.ProductId).Distinct().Count() != items.Count)
            throw new ShopException("راجع الأصناف والكميات الموجودة في الفاتورة.");
    }

    private static Receipt? GetReceipt(SqliteConnection connection, SqliteTransaction? transaction, Guid id)
    {
        Receipt result;
        using (SqliteCommand sale = Command(connection, transaction,
            "SELECT Number,RequestId,SoldAt,StoreName,Total,Method,Tendered,EmployeeId,EmployeeName,RetainedChange FROM Sales " +
            "WHERE RequestId=$id", ("$id", id.ToString("D"))))
        using (SqliteDataReader row = sale.ExecuteReader())
        {
            // Returns null when no sale has this request id; the sale reader is disposed before
            // the line query runs on the same connection.
            if (!row.Read()) return null;
            result = ReadReceipt(row);
        }
        // Lines are ordered by rowid, which keeps them in the order they were inserted.
        return result with {
            Items = ReadItems(connection, transaction,
                "SELECT ProductId,Name,Price,Quantity FROM SaleLines WHERE SaleNumber=$key ORDER BY rowid", result.Number)
        };
    }

    /// <summary>
    /// Expects the query to return product id, name, price and quantity in that order, and to take
    /// its key as the $key parameter.
    /// </summary>
    private static IReadOnlyList<SaleItem> ReadItems(SqliteConnection connection, SqliteTransaction? transaction,
        string sql, object key)
    {
        using SqliteCommand query = Command(connection, transaction, sql, ("$key", key));
        using SqliteDataReader rows = query.ExecuteReader();
        var result = new List<SaleItem>();
        while (rows.Read())
            result.Add(new SaleItem(rows.GetInt64(0), rows.GetString(1), rows.GetInt64(2), rows.GetInt32(3)));
        return result;
    }

    /// <summary>
    /// Column positions must match the caller's SELECT: 0 to 8 are the base product fields, and 9
    /// to 14 are the packaging fields. Columns 3, 10 and 11 may be NULL.
    /// </summary>
    private static Product ReadProduct(SqliteDataReader row) => new(
        row.GetInt64(0), row.GetString(1), row.GetString(2), row.IsDBNull(3) ? null : row.GetString(3),
        row.GetInt64(4), row.GetInt32(5), row.GetBoolean(6))
    {
        UnitsPerPack = row.GetInt32(7), Department = row.GetString(8),
        Packaging = new((SupplyMode)row.GetInt32(9), row.IsDBNull(10) ? null : row.GetInt32(10),
            row.IsDBNull(11) ? null : row.GetInt32(11), row.GetString(12),
            row.GetString(13), row.GetString(14))
    };

    /// <summary>
    /// Column positions follow the Sales SELECT in GetReceipt; the item list starts empty and is
    /// filled afterwards.
    /// </summary>
    private static Receipt ReadReceipt(SqliteDataReader row) => new(
        row.GetInt64(0), Guid.Parse(row.GetString(1)), ParseDate(row.GetString(2)), row.GetString(3),
        row.GetInt64(4), new Payment((PaymentMethod)row.GetInt32(5), row.GetInt64(6)) {
            RetainedChange = row.GetInt64(9)
        }, [])
    {
        EmployeeId = row.IsDBNull(7) ? null : row.GetInt64(7),
        EmployeeName = row.IsDBNull(8) ? null : row.GetString(8)
    };

    /// <summary>
    /// The quantity change is signed, and unknown is stored as UnpricedUnits; the date is saved in
    /// the round-trip "O" text format that ParseDate reads back.
    /// </summary>
    private static void Movement(SqliteConnection connection, SqliteTransaction transaction, long product,
        int change, string reason, long? sale, DateTimeOffset date, int unknown = 0)
    {
        Execute(connection, transaction,
            "INSERT INTO StockMoves(ProductId,Quantity,Reason,SaleNumber,RecordedAt,UnpricedUnits)" +
            "VALUES ($product,$quantity,$reason,$sale,$date,$unknown)",
            ("$product", product), ("$quantity", change), ("$reason", reason),
            ("$sale", sale), ("$date", Date(date)), ("$unknown", unknown));
    }

    private static ShopException MissingProduct() => new("الصنف ده مش موجود.");
    /// <summary>
    /// Invariant culture keeps the stored text the same on every machine locale, so ParseExact can
    /// read it back.
    /// </summary>
    private static string Date(DateTimeOffset date) => date.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.ParseExact(value, "O", System.Globalization.CultureInfo.InvariantCulture);

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction,
        string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private static int Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand command = Command(connection, transaction, sql, parameters);
        return command.ExecuteNonQuery();
    }

    private static long ScalarLong(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using SqliteCommand command = Command(connection, transaction, sql, parameters);
        return (long)command.ExecuteScalar()!;
    }

    private static string ReadCell(int column, IXLRow row) =>
        column == 0 ? "" : CellText(row.Cell(column));
    private static int? ParseCount(string text, int number) {
        // An empty cell means no count. Otherwise the text goes through Money.Digits and must then
        // parse with NumberStyles.None, so signs, spaces and separators fail; a result below 1
        // also throws, and the error names the row number.
        if (text.Length == 0) return null;
        return !int.TryParse(Money.Digits(text), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int value) || value < 1
            ? throw InvalidInventoryRow(number,
                "اكتب أعداد الكرتونة والبالتة كأرقام صحيحة موجبة، أو سيب الخانة فاضية.")
            : value;
    }
    private sealed record InventoryImportRow(int Number, ProductDraft Draft, string ImageFile);

    private sealed class InventoryImages(ZipArchive? archive, string? directory) : IDisposable
    {
        public byte[]? Read(string fileName)
        {
            // Images are looked up in the zip archive first and then in the directory.
            ZipArchiveEntry? entry = archive?.GetEntry(fileName);
            if (entry is not null)
            {
                using Stream stream = entry.Open();
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
            if (directory is null) return null;
            // The trailing separator makes the prefix check match only files inside the folder:
            // with root "C:\imgs\", "C:\imgs2\a.png" fails, and "..\x.png" resolves outside the
            // root and returns null.
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(directory, fileName));
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(path)
                ? File.ReadAllBytes(path) : null;
        }

        /// <summary>
        /// Only the archive holds a resource here; the directory path needs no cleanup.
        /// </summary>
        public void Dispose() => archive?.Dispose();
    }
}
