/*
 * Tracks stock cost lots, prices opening stock, imports product master data from Excel with
 * optional images, and manages suppliers. ConsumeLots draws stock down from cost lots in order and
 * returns the priced cost plus the count of unpriced units. ValueOpeningStock prices the remaining
 * unpriced lots and posts a matching journal entry. The Excel import matches each row to existing
 * products by department, category and name, then either fills in missing barcode, image or
 * packaging, or creates a new product, all in one transaction. Supplier balances are derived from
 * journal lines on account 210 rather than stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using System.Data;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;

namespace DalleRio.Core;

public sealed partial class ShopDatabase
{
    /// <summary>
    /// Runs inside the caller's transaction, so its lot updates commit or roll back with the
    /// movement being recorded. Lots are used in ascending Id order. Example: lot 1 has 3 left at
    /// unit cost 10 and lot 2 has 5 left unpriced; a quantity of 6 takes 3 from lot 1 and 3 from
    /// lot 2, returning cost 30 and 3 unvalued units.
    /// </summary>
    private static (long Cost, int Unvalued) ConsumeLots(SqliteConnection connection, SqliteTransaction transaction, long product, int quantity)
    {
        // Takes are collected first and written only after the reader is closed, so no CostLots
        // row is changed while the query over that table is still open.
        var used = new List<(long Lot, int Amount, long? Unit)>();
        using (var command = Command(connection, transaction, "SELECT Id,Remaining,UnitCost FROM CostLots WHERE ProductId=$id AND Remaining>0 ORDER BY Id", ("$id", product)))
        using (var records = command.ExecuteReader()) while (quantity > 0 && records.Read()) { int take = Math.Min(quantity, records.GetInt32(1)); used.Add((records.GetInt64(0), take, records.IsDBNull(2) ? null : records.GetInt64(2))); quantity -= take; }
        // Thrown before any update when the lots cannot cover the quantity, so a shortfall leaves
        // every lot unchanged.
        if (quantity != 0) throw new ShopException("كميات تقييم المخزون مش متطابقة مع الرصيد. راجع البيانات قبل تسجيل الحركة.");
        long cost = 0; int unvalued = 0;
        foreach (var item in used)
        {
            Execute(connection, transaction, "UPDATE CostLots SET Remaining=Remaining-$taken WHERE Id=$id", ("$taken", item.Amount), ("$id", item.Lot));
            // Checked arithmetic throws OverflowException instead of letting a large total wrap to
            // a wrong cost.
            if (item.Unit is { } unit) cost = checked(cost + unit * item.Amount);
            else unvalued = checked(unvalued + item.Amount);
        }
        return (cost, unvalued);
    }
    /// <summary>
    /// Adds up Remaining across lots that have no unit cost; returns 0 when there are none.
    /// </summary>
    public long UnpricedQuantity(long productId)
    { using var connection = Open(); return ScalarLong(connection, null, "SELECT COALESCE(SUM(Remaining),0) FROM CostLots WHERE ProductId=$id AND UnitCost IS NULL", ("$id", productId)); }
    /// <summary>Records the purchase-equivalent cost for pre-ledger opening stock exactly once.</summary>
    public void ValueOpeningStock(long productId, long unitCost)
    {
        // Zero is accepted as a unit cost, and Money.MaxPrice is the inclusive upper bound.
        if (unitCost is < 0 or > Money.MaxPrice) throw new ShopException("اكتب تكلفة الوحدة بالقيمة الصحيحة.");
        using var connection = Open(); using var tx = connection.BeginTransaction();
        long amount = ScalarLong(connection, tx, "SELECT COALESCE(SUM(Remaining),0) FROM CostLots WHERE ProductId=$id AND UnitCost IS NULL AND Remaining>0", ("$id", productId));
        // Once the update below has priced every lot, this sum is 0, so a second call for the same
        // product throws here; that is what makes valuation happen only once.
        if (amount <= 0) throw new ShopException("رصيد الصنف الموجود مسعّر بالفعل.");
        Execute(connection, tx, "UPDATE CostLots SET UnitCost=$cost WHERE ProductId=$id AND UnitCost IS NULL AND Remaining>0", ("$cost", unitCost), ("$id", productId));
        // The posted amount is the unpriced quantity times the unit cost. Example: 12 units at 50
        // posts 600. A fresh key is used for each valuation.
        Post(connection, tx, Today(), $"تقييم الرصيد المتاح للصنف #{productId}", "valuation", NewKey(), null, Pair(Accounts.Stock, Accounts.Equity, checked(amount * unitCost)));
        tx.Commit();
    }
    /// <summary>Imports master data only; stock, money and pricing history stay outside the platform.</summary>
    public InventoryImportResult ImportProductsFromExcel(string filePath, ShopSession session, bool updatePackaging = false, bool requireCompletePackaging = false)
    {
        // The session must belong to the licensed store and have inventory access before the file
        // is read.
        if (session.StoreId != license.StoreId || !session.CanAccess(ShopSection.Inventory)) throw new ShopException("سجّل الدخول بحساب عنده صلاحية المخزون.");
        var rows = ReadInventoryWorkbook(filePath);
        // Collects the barcodes that the file gives to more than one distinct product, where
        // identity is department, category and upper-cased name. Example: one barcode on "Milk"
        // and "milk" in the same department and category is one product and is not flagged; the
        // same barcode on "Milk" and "Juice" is flagged.
        var duplicateBarcodes = rows.Where(static row => row.Draft.Barcode is not null).GroupBy(static row => row.Draft.Barcode!).Where(static group => group.Select(static row => (row.Draft.Department, row.Draft.Category, Name: row.Draft.Name.ToUpperInvariant())).Distinct().Skip(1).Any()).Select(static group => group.Key).ToHashSet(StringComparer.Ordinal);
        // The image source is looked up only when at least one row names an image file; otherwise
        // it stays null.
        using var images = rows.Any(static row => row.ImageFile.Length > 0) ? OpenInventoryImages(filePath, rows.Select(static row => row.ImageFile)) : null;
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        int created = 0, withoutBarcode = 0, incompletePackagingAccepted = 0, matched = 0, barcodesAdded = 0, deferredPackaging = 0, imagesSaved = 0, imageProblems = 0, packagingUpdated = 0, packagingConflicts = 0;
        foreach (var (excelRow, draft, imageFile) in rows)
        {
            // NOCASE applies to the name comparison, and LIMIT 2 is enough to tell no match, a
            // single match and an ambiguous match apart.
            using var matchCommand = Command(connection, tx,
                "SELECT Id, Barcode, Image IS NOT NULL FROM Products\nWHERE Department=$department AND Category=$category AND Name=$name COLLATE NOCASE LIMIT 2",
                ("$department", draft.Department), ("$category", draft.Category), ("$name", draft.Name));
            var existing = ReadRows(matchCommand, static record => (Id: record.GetInt64(0), Barcode: record.IsDBNull(1) ? null : record.GetString(1), HasImage: record.GetBoolean(2)));
            // With zero or several matches, match is the default tuple with Id 0, so existingMatch
            // stays null and no packaging is merged.
            var match = existing.Count == 1 ? existing[0] : default;
            Product? existingMatch = match.Id > 0 ? FindProduct(connection, tx, match.Id) : null;
            // A draft without units per pack is checked as if it had one unit per pack.
            bool complete = draft.Packaging is { } packaging && packaging.IsComplete(draft.UnitsPerPack ?? 1);
            // In strict mode a row is deferred unless the file or the existing product already
            // supplies complete packaging.
            if (requireCompletePackaging && !complete && existingMatch?.Packaging.IsComplete(existingMatch.UnitsPerPack) != true) { deferredPackaging++; continue; }
            var barcode = draft.Barcode;
            // A barcode is refused when it is duplicated within the file, the match is ambiguous,
            // the matched product already has a different barcode, or another product or an
            // employee already uses it. With no match, Id 0 makes the Id check cover every
            // product.
            bool barcodeConflict = barcode is not null && (duplicateBarcodes.Contains(barcode) || existing.Count > 1 || (match.Barcode is { } assigned && assigned != barcode) ||
                ScalarLong(connection, tx, "SELECT EXISTS(SELECT 1 FROM Products WHERE Barcode=$barcode AND Id<>$id\n    UNION ALL SELECT 1 FROM Employees WHERE Barcode=$barcode)", ("$barcode", barcode), ("$id", match.Id)) != 0);
            // A conflicting row with no match or an ambiguous match is skipped entirely. A single
            // match carries on so that packaging and image can still be applied.
            if (barcodeConflict) { withoutBarcode++; if (existing.Count != 1) continue; }
            byte[]? image = null;
            // An image is only read when the product has none and the match is not ambiguous; a
            // file that cannot be read or fails the checks is counted as a problem.
            if (imageFile.Length > 0 && !match.HasImage && existing.Count < 2)
            {
                image = ReadInventoryImage(images, imageFile);
                if (image is null) imageProblems++;
            }
            if (existing.Count > 0)
            {
                bool updatedPackaging = false;
                // Packaging is only rewritten when the caller asks for it, the file's packaging is
                // complete and there is exactly one match.
                if (updatePackaging && complete && existingMatch is not null)
                {
                    var current = existingMatch.Packaging; var supplied = draft.Packaging!;
                    // Complete existing packaging that disagrees on mode, units per pack, or
                    // pallet or inner counts (when both sides give them) is counted as a conflict
                    // and left as it is.
                    if (current.IsComplete(existingMatch.UnitsPerPack) && (current.Mode != supplied.Mode || existingMatch.UnitsPerPack != draft.UnitsPerPack || current.CasesPerPallet is not null && supplied.CasesPerPallet is not null && current.CasesPerPallet != supplied.CasesPerPallet || current.CaseInnerUnits is not null && supplied.CaseInnerUnits is not null && current.CaseInnerUnits != supplied.CaseInnerUnits)) packagingConflicts++;
                    else
                    {
                        // Values from the file win. Missing pallet or inner counts and empty
                        // source or notes fall back to the stored ones.
                        var merged = supplied with { CasesPerPallet = supplied.CasesPerPallet ?? current.CasesPerPallet, CaseInnerUnits = supplied.CaseInnerUnits ?? current.CaseInnerUnits, Source = supplied.Source.Length > 0 ? supplied.Source : current.Source, Notes = supplied.Notes.Length > 0 ? supplied.Notes : current.Notes };
                        merged.Validate(draft.UnitsPerPack ?? 1);
                        // The row is only written when units per pack or the merged packaging
                        // differs from what is stored.
                        updatedPackaging = existingMatch.UnitsPerPack != draft.UnitsPerPack || merged != current;
                        if (updatedPackaging)
                        {
                            Execute(connection, tx, "UPDATE Products SET UnitsPerPack=$size,SupplyMode=$mode,CasesPerPallet=$pallet,\n    CaseInnerUnits=$inner,SellingUnit=$unit,PackingSource=$source,PackingNotes=$notes WHERE Id=$id",
                                ("$id", match.Id), ("$size", draft.UnitsPerPack ?? 1), ("$mode", (int)merged.Mode), ("$pallet", merged.CasesPerPallet), ("$inner", merged.CaseInnerUnits), ("$unit", merged.SellingUnit), ("$source", merged.Source), ("$notes", merged.Notes)); packagingUpdated++;
                        }
                    }
                }
                // A barcode is only added to a single, conflict-free match that has no barcode
                // yet.
                string? importedBarcode = !barcodeConflict && existing.Count == 1 && match.Barcode is null ? draft.Barcode : null;
                // A row counts as matched only when nothing at all changed for it.
                if (importedBarcode == null && image == null) { if (!barcodeConflict && !updatedPackaging) matched++; continue; }
                // COALESCE keeps any barcode or image already stored, so this update only fills
                // empty fields.
                Execute(connection, tx, "UPDATE Products SET Barcode=COALESCE(Barcode,$barcode), Image=COALESCE(Image,$image) WHERE Id=$id", ("$barcode", importedBarcode), ("$image", image), ("$id", match.Id));
                if (importedBarcode != null) barcodesAdded++;
                if (image != null) imagesSaved++;
                continue;
            }
            // A validation failure is rethrown with the Excel row number; because the transaction
            // is never committed, nothing from the file is saved.
            try { SaveProduct(connection, tx, null, draft with { Image = image }, 0); }
            catch (ShopException error) { throw InvalidInventoryRow(excelRow, error.Message); }
            created++;
            // Counts new products that were created without complete packaging.
            if (!complete) incompletePackagingAccepted++;
            if (image != null) imagesSaved++;
        }
        tx.Commit();
        return new(created, matched, incompletePackagingAccepted, barcodesAdded, withoutBarcode, imagesSaved, imageProblems) { PackagingUpdated = packagingUpdated, DeferredPackaging = deferredPackaging, PackagingConflicts = packagingConflicts };
    }

    private static InventoryImages? OpenInventoryImages(string filePath, IEnumerable<string> imageFiles)
    {
        // The zip named after the workbook is tried first; only when it is absent are the other
        // *.images.zip files in the same folder tried.
        string? zip = Path.ChangeExtension(filePath, ".images.zip");
        HashSet<string> requested = imageFiles.Where(static file => file.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        IEnumerable<string> zipCandidates = File.Exists(zip) ? [zip] : Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetFullPath(filePath))!, "*.images.zip");
        foreach (var candidate in zipCandidates)
        {
            System.IO.Compression.ZipArchive? archive = null;
            // A zip is accepted when no files were requested or it holds at least one requested
            // entry; on return the open archive passes to InventoryImages, and otherwise it is
            // disposed here.
            try { archive = System.IO.Compression.ZipFile.OpenRead(candidate); if (requested.Count == 0 || requested.Any(file => archive.GetEntry(file) != null)) return new InventoryImages(archive, null); archive.Dispose(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            { archive?.Dispose(); if (string.Equals(candidate, zip, StringComparison.OrdinalIgnoreCase)) throw new ShopException("تعذّر فتح ملف صور الأصناف. اتأكد إن ملف ‎.images.zip سليم ومتاح للقراءة."); }
        }
        string workbookFolder = Path.GetDirectoryName(Path.GetFullPath(filePath))!;
        string? workbookParent = Directory.GetParent(workbookFolder)?.FullName;
        // Folders are tried in order: the folder named after the workbook, the workbook's folder,
        // its parent, then any *.images folders in each of those two. Duplicates are removed
        // without regard to case.
        IEnumerable<string> folderCandidates = new string?[] { Path.ChangeExtension(filePath, ".images"), workbookFolder, workbookParent }.Where(static directory => directory != null).Cast<string>().Concat(Directory.EnumerateDirectories(workbookFolder, "*.images")).Concat(workbookParent != null ? Directory.EnumerateDirectories(workbookParent, "*.images") : Array.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in folderCandidates)
            if (Directory.Exists(directory) && (requested.Count == 0 || requested.Any(file => File.Exists(Path.Combine(directory, file))))) return new InventoryImages(null, directory);
        // Null makes every image read return null, so each named image is counted as a problem.
        return null;
    }
    private static byte[]? ReadInventoryImage(InventoryImages? images, string imageFile)
    {
        try
        {
            byte[]? bytes = images?.Read(imageFile);
            // Only 8 to 262,144 bytes with a PNG or JPEG header of at most 2048 pixels per side is
            // kept.
            return bytes is { Length: >= 8 and <= 262_144 } && IsInventoryThumbnail(bytes) ? bytes : null;
        }
        catch (Exception error) when (error is IOException or InvalidDataException) { return null; }
    }
    private static bool IsInventoryThumbnail(ReadOnlySpan<byte> data)
    {
        bool Fits(uint width, uint height) => width is > 0 and <= 2048 && height is > 0 and <= 2048;
        ReadOnlySpan<byte> png = [137, 80, 78, 71, 13, 10, 26, 10];
        // In PNG, the IHDR chunk follows the signature, and the width and height are the
        // big-endian words at offsets 16 and 20.
        if (data.Length >= 24 && data.StartsWith(png) && data.Slice(12, 4).SequenceEqual("IHDR"u8)) return Fits(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16)), System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20)));
        // The caller guarantees at least 8 bytes, so reading the first two is in range.
        if (data[0] != 0xFF || data[1] != 0xD8) return false;
        int offset = 2;
        // Walks JPEG marker segments and needs four bytes for each marker and length.
        while (offset + 3 < data.Length && data[offset] == 0xFF)
        {
            int marker = data[offset + 1];
            // Reaching end of image or start of scan before a frame header means no size can be
            // read.
            if (marker is 0xD9 or 0xDA) return false;
            if (marker == 0xFF) { offset++; continue; }
            int segment = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + 2));
            // The segment length includes its own two bytes, so it must be at least 2 and fit in
            // the remaining data.
            if (segment < 2 || segment > data.Length - offset - 2) return false;
            // Start-of-frame markers exclude C4, C8 and CC; in these segments the height is at
            // offset 5 and the width at offset 7.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return segment >= 8 && Fits(System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + 7)), System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset + 5)));
            offset += segment + 2;
        }
        return false;
    }
    private static string CellText(IXLCell cell) => cell.GetString().Trim();
    private static int Column(ILookup<string, int> cells, params string[] labels)
    {
        // A missing label gives an empty group and so 0; returns the column of the first label
        // found, or 0 when none is present.
        foreach (var label in labels) { int value = cells[label].FirstOrDefault(); if (value > 0) return value; }
        return 0;
    }
    private static ShopException InvalidInventoryRow(int row, string message) => new($"صف {row} في ملف Excel: {message}");
    /// <summary>
    /// Adds the carton pricing columns with their range checks and the index that serves
    /// LastCartonPrice, then records schema version 6.
    /// </summary>
    private static void UpgradePurchasePricing(SqliteConnection connection, SqliteTransaction tx) => Execute(connection, tx, "ALTER TABLE PurchaseLines ADD COLUMN CartonCount INTEGER CHECK(CartonCount>=0);\nALTER TABLE PurchaseLines ADD COLUMN CartonSize INTEGER CHECK(CartonSize>1);\nALTER TABLE PurchaseLines ADD COLUMN CartonPrice INTEGER CHECK(CartonPrice>=0);\nALTER TABLE PurchaseLines ADD COLUMN LineTotal INTEGER CHECK(LineTotal>=0);\nCREATE INDEX RecentCartonPrices ON PurchaseLines(ProductId,CartonSize,PurchaseNumber DESC) WHERE CartonPrice IS NOT NULL;\nPRAGMA user_version=6;");
    /// <summary>Creates a supplier. Opening payable is accepted only at creation, so an existing balance cannot be rewritten later.</summary>
    public long AddSupplier(string name, string phone, long openingDue)
    {
        name = name.Trim(); phone = phone.Trim();
        // Name must be 1 to 120 characters after trimming, phone at most 60, and opening due
        // cannot be negative.
        if (name.Length is 0 or > 120 || phone.Length > 60 || openingDue < 0) throw new ShopException("راجع اسم المورد والتليفون والرصيد الافتتاحي.");
        using var connection = Open(); using var tx = connection.BeginTransaction();
        if (ScalarLong(connection, tx, "SELECT COUNT(*) FROM Suppliers WHERE Name=$name", ("$name", name)) > 0) throw new ShopException("اسم المورد مسجل بالفعل.");
        long id = ScalarLong(connection, tx, "INSERT INTO Suppliers(Name,Phone) VALUES($name,$phone) RETURNING Id", ("$name", name), ("$phone", phone));
        // The opening entry is keyed by the new supplier's id and tied to that supplier, which is
        // how Suppliers later finds it in the balance.
        Post(connection, tx, Today(), "رصيد افتتاحي للمورد " + name, "supplier-opening", Key(id), id, Pair(Accounts.Equity, Accounts.Payable, openingDue));
        tx.Commit(); return id;
    }
    /// <summary>
    /// The balance is credits minus debits on account 210 across journals tied to the supplier. An
    /// empty search matches everyone, since instr of an empty string returns 1. Sixty-one rows are
    /// fetched so ReadPage can tell whether another page exists.
    /// </summary>
    public BusinessPage<Supplier> Suppliers(string search, int page = 0)
    { using var connection = Open(); using var command = Command(connection, null, "SELECT s.Id,s.Name,s.Phone,COALESCE((SELECT SUM(l.Credit-l.Debit)\n  FROM Journal j JOIN JournalLines l ON l.EntryId=j.Id AND l.Account=210 WHERE j.SupplierId=s.Id),0)\nFROM Suppliers s WHERE instr(lower(s.Name),lower($search))>0 OR instr(s.Phone,$search)>0\nORDER BY s.Name,s.Id LIMIT 61 OFFSET $offset", ("$search", search.Trim()), ("$offset", Offset(page))); return ReadPage(command, row => new Supplier(row.GetInt64(0), row.GetString(1), row.GetString(2), row.GetInt64(3))); }
    /// <summary>
    /// Returns the carton price from the highest purchase number for this carton size, or null when
    /// none has been recorded.
    /// </summary>
    public long? LastCartonPrice(long productId, int unitsPerPack)
    { using var connection = Open(); using var command = Command(connection, null, "SELECT CartonPrice FROM PurchaseLines\nWHERE ProductId=$id AND CartonSize=$size AND CartonPrice IS NOT NULL\nORDER BY PurchaseNumber DESC LIMIT 1", ("$id", productId), ("$size", unitsPerPack)); return command.ExecuteScalar() is long value ? value : null; }
}
