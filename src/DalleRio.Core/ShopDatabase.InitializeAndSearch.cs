/*
 * Opens or creates the shop database file and searches products with Arabic-tolerant matching.
 * Initialization takes one of three paths. A file already stamped with the application id is
 * upgraded after a timestamped backup. An empty file gets the schema, the store id and the stamp.
 * Any other file is refused. Product search normalizes the query and, through a SQL function, each
 * product name the same way. It then pages through results by fetching one extra row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DalleRio.Core;

public sealed partial class ShopDatabase {
    public ShopDatabase(string filePath, StoreLicense store) {
        license = store;
        // The path is stored in full form so the backup directory and the database directory can
        // be computed from it.
        path = Path.GetFullPath(filePath);
    }

    public void Initialize() {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using SqliteConnection connection = Open();
        // A matching application_id marks a file this code created.
        if (ScalarLong(connection, null, "PRAGMA application_id") == ApplicationId) {
            int version = CheckIdentity(connection, null);
            if (version == SchemaVersion) return;
            // The label names the backup file after the schema step being upgraded from. For
            // example, version 8 gives a file starting "before-returns-". Versions not listed fall
            // back to "packaging".
            string reason = version switch {1 => "erp", 2 => "employees", 3 => "access", 4 => "packs", 5 => "purchase-pricing", 6 => "departments", 7 => "cash-count", 8 => "returns", 9 => "shop-name", 10 => "drawer", _ => "packaging"};
            CreateBackup(Path.Combine(Path.GetDirectoryName(path)!,
                $"before-{reason}-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.sqlite"));
            using SqliteTransaction upgrade = connection.BeginTransaction();
            // The version is read again inside the upgrade transaction, so the upgrade starts from
            // the value seen under that transaction.
            UpgradeSchema(connection, upgrade, CheckIdentity(connection, upgrade));
            upgrade.Commit();
            return;
        }
        // An unstamped file that already has user tables belongs to something else and is left
        // untouched.
        if (ScalarLong(connection, null,
                "SELECT count(*) FROM sqlite_schema WHERE name NOT LIKE 'sqlite_%'") != 0)
            throw new ShopException("ملف البيانات الحالي ليس قاعدة بيانات DalleRio.");
        Execute(connection, null, "PRAGMA journal_mode=WAL");
        using SqliteTransaction tx = connection.BeginTransaction();
        Execute(connection, tx, Schema);
        Execute(connection, tx, "INSERT INTO Shop VALUES (1, $store)", ("$store", license.StoreId.ToString("D")));
        Execute(connection, tx, $"PRAGMA application_id={ApplicationId};");
        // A new database starts at version 1 and runs through every upgrade step before the
        // commit.
        UpgradeSchema(connection, tx, 1); tx.Commit();
    }

    public ProductPage SearchProducts(string query, string category, int page, int pageSize = PageSize, string? department = null, string? stockState = null, bool availableFirst = false) {
        string search = query.Trim();
        string normalized = NormalizeProductSearch(search);
        // Backslash, % and _ are escaped for the LIKE ... ESCAPE '\' clause, so the query matches
        // literally as a substring.
        string pattern = "%" + normalized
            .Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
        using SqliteConnection connection = Open();
        // The function is registered per connection as deterministic, so names get the same
        // normalization as the query.
        connection.CreateFunction<string, string>("product_search_text", NormalizeProductSearch, true);
        string ordering = availableFirst ? "(Stock>0) DESC, Name COLLATE NOCASE, Id" : "Name COLLATE NOCASE, Id";
        using SqliteCommand command = Command(connection, null,
            "SELECT Id, Name, Category, Barcode, Price, Stock, Image IS NOT NULL, UnitsPerPack, Department,\n" +
            "    SupplyMode,CasesPerPallet,CaseInnerUnits,SellingUnit,PackingSource,PackingNotes\n" +
            "FROM Products\n" +
            "WHERE ($category IS NULL OR Category=$category)\n" +
            "  AND ($department IS NULL OR Department=$department)\n" +
            "  AND ($stock='' OR ($stock='available' AND Stock>3) OR ($stock='low' AND Stock BETWEEN 1 AND 3) OR ($stock='out' AND Stock=0))\n" +
            "  AND ($empty OR Barcode=$barcode OR product_search_text(Name) LIKE $pattern ESCAPE '\\')\n" +
            "ORDER BY " + ordering + " LIMIT $limit OFFSET $offset",
            ("$category", category), ("$department", department), ("$empty", normalized.Length == 0 ? 1 : 0), ("$pattern", pattern),
            ("$barcode", Money.Digits(search)), ("$stock", stockState ?? ""),
            ("$limit", pageSize + 1), ("$offset", (long)Math.Max(page, 0) * pageSize));
        using SqliteDataReader reader = command.ExecuteReader();
        var result = new List<Product>(pageSize);
        while (result.Count < pageSize && reader.Read()) result.Add(ReadProduct(reader));
        // One row beyond the page is requested. With pageSize 20 and page 2, the offset is 40 and
        // the limit is 21, and a 21st row means another page exists.
        return new(result, result.Count == pageSize && reader.Read());
    }

    private static string NormalizeProductSearch(string text) {
        var builder = new StringBuilder(text.Length);
        foreach (char raw in text) {
            // Arabic diacritics U+064B–U+065F, superscript alef and tatweel are dropped.
            if (raw is >= '\u064B' and <= '\u065F' or '\u0670' or '\u0640') continue;
            // Alef with madda, hamza above, hamza below or wasla becomes a bare alef.
            builder.Append(raw switch {
                '\u0622' or '\u0623' or '\u0625' or '\u0671' => '\u0627',
                _ => raw});
        }
        return builder.ToString();
    }

    /// <summary>
    /// The list holds each distinct category once, sorted with SQLite's default ordering.
    /// </summary>
    public IReadOnlyList<string> Categories() {
        using SqliteConnection connection = Open();
        using SqliteCommand command = Command(connection, null,
            "SELECT DISTINCT Category FROM Products ORDER BY Category");
        using SqliteDataReader reader = command.ExecuteReader();
        var result = new List<string>();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }
}
