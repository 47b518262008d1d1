/*
 * Stores and reads the shop's products, stock, held carts, completed sales and receipt and printer
 * settings in SQLite. Every public method opens its own connection and wraps multi-step writes in
 * one transaction, so a thrown ShopException rolls back everything before Commit. A sale runs in a
 * fixed order: check the cart and the caller, replay an earlier receipt for the same request id,
 * insert the Sales header, then lower stock, consume cost lots, write lines and movements per
 * item, and finally post the journal entries and remove the matching held cart. Product saves and
 * stock adjustments also keep cost lots and movements in step with the Stock column.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalleRio.Core;

public sealed partial class ShopDatabase
{
    /// <summary>
    /// Returns each distinct Department and Category pair once, sorted by department and then
    /// category.
    /// </summary>
    public IReadOnlyList<ProductClassification> ProductClassifications()
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT DISTINCT Department,Category FROM Products ORDER BY Department,Category
            """);
        return ReadRows(command, row => new ProductClassification(row.GetString(0), row.GetString(1)));
    }

    public Product? FindBarcode(string barcode)
    {
        using var connection = Open();
        using var command = Command(connection, null, """
            SELECT Id, Name, Category, Barcode, Price, Stock, Image IS NOT NULL, UnitsPerPack, Department,
                SupplyMode,CasesPerPallet,CaseInnerUnits,SellingUnit,PackingSource,PackingNotes FROM Products WHERE Barcode=$code
            """, ("$code", Money.Digits(barcode.Trim())));
        using var row = command.ExecuteReader();
        // Returns null when no product has this barcode; when several do, only the first row read
        // is returned.
        return row.Read() ? ReadProduct(row) : null;
    }

    public byte[]? ProductImage(long id)
    {
        using var connection = Open();
        using var command = Command(connection, null,
            "SELECT Image FROM Products WHERE Id=$id", ("$id", id));
        // Returns null both when the id does not exist and when the product has no image, because
        // a missing row and a NULL column both fail the byte[] cast.
        return command.ExecuteScalar() as byte[];
    }

    public Product? FindProduct(long id)
    {
        using var connection = Open();
        return FindProduct(connection, null, id);
    }

    /// <summary>
    /// Takes the caller's connection and transaction so that reads inside a write see that
    /// transaction's uncommitted changes.
    /// </summary>
    private static Product? FindProduct(SqliteConnection connection, SqliteTransaction? transaction, long id)
    {
        using var command = Command(connection, transaction,
            "SELECT Id,Name,Category,Barcode,Price,Stock,Image IS NOT NULL,UnitsPerPack,Department,\n    SupplyMode,CasesPerPallet,CaseInnerUnits,SellingUnit,PackingSource,PackingNotes FROM Products WHERE Id=$id", ("$id", id));
        using var row = command.ExecuteReader();
        return row.Read() ? ReadProduct(row) : null;
    }

    public Product EnsureProductBarcode(long id)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // The lookup and the update share one transaction, so checking for an empty barcode and
        // assigning a new one happen as a single commit.
        var product = FindProduct(connection, transaction, id) ?? throw MissingProduct();
        if (string.IsNullOrWhiteSpace(product.Barcode))
        {
            var barcode = NewBarcode(connection, transaction, "98");
            Execute(connection, transaction, """
                UPDATE Products SET Barcode=$barcode WHERE Id=$id
                """, ("$barcode", barcode), ("$id", id));
            // The record is copied with the new barcode, so the caller does not need to query the
            // product again.
            product = product with { Barcode = barcode };
        }
        transaction.Commit();
        return product;
    }

    /// <summary>
    /// Builds a barcode from the prefix plus eight random digits, so the prefix "98" gives a
    /// 10-character code, and retries until no employee or product already uses it.
    /// </summary>
    private static string NewBarcode(
        SqliteConnection connection, SqliteTransaction? transaction, string prefix)
    {
        while (true)
        {
            using var random = RandomNumberGenerator.Create();
            var bytes = new byte[4];
            uint value;
            do
            {
                random.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            } while (value >= uint.MaxValue - uint.MaxValue % 100_000_000);
            var barcode = prefix + (value % 100_000_000)
                .ToString("D8", CultureInfo.InvariantCulture);
            // Employees and products share one barcode namespace, so the candidate is checked
            // against both tables.
            if (ScalarLong(connection, transaction, """
                SELECT EXISTS(SELECT 1 FROM Employees WHERE Barcode=$barcode UNION ALL
                              SELECT 1 FROM Products WHERE Barcode=$barcode)
                """, ("$barcode", barcode)) == 0) return barcode;
        }
    }

    public long SaveProduct(long? id, ProductDraft draft, int openingStock)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var productId = SaveProduct(connection, transaction, id, draft, openingStock);
        transaction.Commit();
        return productId;
    }

    /// <summary>
    /// Validates the draft, resolves pack size and packaging, checks barcode uniqueness, and then
    /// updates a product when id is given or inserts one otherwise. The caller owns the
    /// transaction.
    /// </summary>
    private static long SaveProduct(
        SqliteConnection connection, SqliteTransaction? transaction, long? id, ProductDraft draft,
        int openingStock)
    {
        var name = draft.Name.Trim();
        var category = draft.Category.Trim();
        var department = draft.Department?.Trim();
        // A blank barcode is stored as NULL rather than an empty string, so several products
        // without a barcode do not collide in the uniqueness check.
        string? barcode = string.IsNullOrWhiteSpace(draft.Barcode)
            ? null : Money.Digits(draft.Barcode.Trim());
        // Limits: name 1–120 characters, category 1–60, department up to 60, barcode up to 80
        // digits, price between 0 and Money.MaxPrice, image up to 262,144 bytes, and opening stock
        // not negative.
        if (name is not { Length: > 0 and <= 120 } ||
            category is not { Length: > 0 and <= 60 } ||
            department?.Length > 60 || barcode?.Length > 80 ||
            draft.Price is < 0 or > Money.MaxPrice || draft.Image?.Length > 262_144 || openingStock < 0)
        {
            throw new ShopException("راجع اسم الصنف والفئة والباركود والسعر والرصيد.");
        }
        // A null UnitsPerPack is allowed and means the existing value is kept; zero or a negative
        // value is rejected.
        if (draft.UnitsPerPack is < 1)
            throw new ShopException("اكتب عدد وحدات البيع في الكرتونة كرقم صحيح موجب.");
        var existing = id is null
            ? null : FindProduct(connection, transaction, id.Value) ?? throw MissingProduct();
        // Pack size falls back from the draft to the stored product and then to 1.
        var units = draft.UnitsPerPack ?? existing?.UnitsPerPack ?? 1;
        // Packaging falls back the same way; a new product with no packaging gets Case when units
        // is above 1 and Individual otherwise.
        var packaging = draft.Packaging
            ?? existing?.Packaging
            ?? new SupplyPackaging(
                units > 1 ? SupplyMode.Case : SupplyMode.Individual,
                null, null, "عبوة", "", "");
        // When only the pack size changed and no new packaging came with it, the stored packaging
        // no longer fits. Its mode is recomputed from the new size and CasesPerPallet is cleared,
        // for example going from 12 units to 1 switches Case to Individual.
        if (draft.Packaging is null && draft.UnitsPerPack is not null &&
            existing is not null && existing.UnitsPerPack != units)
        {
            packaging = packaging with
            {
                Mode = units > 1 ? SupplyMode.Case : SupplyMode.Individual,
                CasesPerPallet = null,
            };
        }
        packaging.Validate(units);
        // For a new product id is 0, so this matches any product that already holds the barcode;
        // for an edit the product's own row is excluded.
        if (barcode is not null && ScalarLong(connection, transaction, """
            SELECT EXISTS(SELECT 1 FROM Products WHERE Barcode=$barcode AND Id<>$id)
            """, ("$barcode", barcode), ("$id", id ?? 0)) != 0)
            throw new ShopException("الباركود مسجّل لصنف تاني.");
        if (barcode is not null && ScalarLong(connection, transaction, """
            SELECT EXISTS(SELECT 1 FROM Employees WHERE Barcode=$barcode)
            """, ("$barcode", barcode)) != 0)
            throw new ShopException("الباركود مسجّل لموظف.");
        if (id is not null)
        {
            // A null department keeps the stored one through COALESCE, and an affected-row count
            // other than 1 means the id disappeared, which is reported as a missing product.
            if (Execute(connection, transaction, """
                UPDATE Products SET Name=$name, Category=$category, Barcode=$barcode, Price=$price, Image=$image,
                    UnitsPerPack=$pack, Department=COALESCE($department,Department),
                    SupplyMode=$mode,CasesPerPallet=$pallet,CaseInnerUnits=$inner,SellingUnit=$unit,
                    PackingSource=$source,PackingNotes=$notes WHERE Id=$id
                """,
                ("$name", name), ("$category", category), ("$barcode", barcode), ("$price", draft.Price),
                ("$image", draft.Image), ("$pack", units), ("$department", department),
                ("$id", id.Value), ("$mode", (int)packaging.Mode), ("$pallet", packaging.CasesPerPallet),
                ("$inner", packaging.CaseInnerUnits), ("$unit", packaging.SellingUnit),
                ("$source", packaging.Source), ("$notes", packaging.Notes)) != 1)
                throw MissingProduct();
            return id.Value;
        }
        else
        {
            var productId = ScalarLong(connection, transaction, """
                INSERT INTO Products(Name, Category, Barcode, Price, Stock, Image, UnitsPerPack, Department,
                    SupplyMode,CasesPerPallet,CaseInnerUnits,SellingUnit,PackingSource,PackingNotes)
                VALUES ($name,$category,$barcode,$price,$stock,$image,$pack,$department,$mode,$pallet,$inner,$unit,$source,$notes)
                RETURNING Id
                """,
                ("$name", name), ("$category", category), ("$barcode", barcode), ("$price", draft.Price),
                ("$stock", openingStock), ("$image", draft.Image), ("$pack", units),
                ("$department", department ?? ProductDepartments.FromLegacyCategory(category)),
                ("$mode", (int)packaging.Mode), ("$pallet", packaging.CasesPerPallet),
                ("$inner", packaging.CaseInnerUnits), ("$unit", packaging.SellingUnit),
                ("$source", packaging.Source), ("$notes", packaging.Notes));
            // Opening stock is recorded as a movement and a lot with a null cost, so those units
            // count as unpriced when they are later consumed.
            if (openingStock > 0)
            {
                Movement(connection, transaction, productId, openingStock, "رصيد افتتاحي", null,
                    DateTimeOffset.Now, 0);
                AddLot(connection, transaction, productId, openingStock, null);
            }
            return productId;
        }
    }

    /// <summary>
    /// Changes stock by a signed amount with a required reason of 1–200 characters; zero is
    /// rejected.
    /// </summary>
    public void AdjustStock(long id, int change, string reason)
    {
        reason = reason.Trim();
        if (change == 0 || reason is not { Length: > 0 and <= 200 })
            throw new ShopException("اكتب كمية التسوية وسببها.");
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // The range check runs inside the UPDATE, so the stock can never leave 0..int.MaxValue.
        // With Stock 5 and change -7 the result would be -2, no row is updated, and the adjustment
        // is refused.
        if (Execute(connection, transaction, """
            UPDATE Products SET Stock=Stock+$change WHERE Id=$id AND Stock+$change BETWEEN 0 AND 2147483647
            """, ("$change", change), ("$id", id)) != 1)
            throw new ShopException("التسوية دي هتطلع الرصيد خارج النطاق المسموح.");
        var at = DateTimeOffset.Now;
        if (change > 0)
        {
            // Added units open a new lot with unknown cost; no journal entry is posted because no
            // cost is known.
            AddLot(connection, transaction, id, change, null);
            Movement(connection, transaction, id, change, reason, null, at, 0);
        }
        else
        {
            // Removed units consume existing lots. Their known cost is posted from Stock to
            // StockLoss, and units without a cost are logged on the movement.
            var (cost, unknownQuantity) = ConsumeLots(connection, transaction, id, -change);
            Movement(connection, transaction, id, change, reason,
                null, at, unknownQuantity);
            Post(connection, transaction, Today(), reason, "adjustment", NewKey(),
                null, Pair(Accounts.StockLoss, Accounts.Stock, cost));
        }
        transaction.Commit();
    }

    public Receipt CompleteSale(
        Guid requestId, IReadOnlyList<SaleItem> items, Payment payment, long? employeeId = null) =>
        CompleteSale(requestId, items, payment, employeeId, null);

    public Receipt CompleteSaleForUser(
        Guid requestId, IReadOnlyList<SaleItem> items, Payment payment, ShopSession session) =>
        CompleteSale(requestId, items, payment, session.Employee?.Id, session);

    /// <summary>
    /// Both public overloads end here. A null session is accepted only while no manager credential
    /// is stored; otherwise the session must belong to this store and have cashier access.
    /// </summary>
    private Receipt CompleteSale(
        Guid requestId, IReadOnlyList<SaleItem> items, Payment payment, long? employeeId,
        ShopSession? session)
    {
        ValidateCart(requestId, items);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        if (session is null
                ? ReadManagerCredential(connection, transaction) is not null
                : session.StoreId != license.StoreId || !session.CanAccess(ShopSection.Cashier))
        {
            throw new ShopException("سجّل الدخول بحساب عنده صلاحية الكاشير.");
        }
        // Idempotent by request id: a retry of a sale that was already committed returns its
        // original receipt and changes nothing.
        if (GetReceipt(connection, transaction, requestId) is { } previous) return previous;
        var total = items.Sum(item => item.Total);
        // Cash must cover the total, and the change the customer leaves may be at most tendered
        // minus total; with total 150 and tendered 200, RetainedChange may be 0–50. Card must
        // match the total exactly with no retained change, and any other method is refused.
        if ((payment.Method == PaymentMethod.Cash &&
                (payment.Tendered < total || payment.RetainedChange < 0 ||
                 payment.RetainedChange > payment.Tendered - total)) ||
            (payment.Method == PaymentMethod.Card &&
                (payment.Tendered != total || payment.RetainedChange != 0)) ||
            payment.Method is not (PaymentMethod.Cash or PaymentMethod.Card))
            throw new ShopException("راجع طريقة الدفع والمبلغ المستلم.");
        // A manager's session name is used directly; otherwise the name is looked up from
        // employeeId.
        var employeeName = session is not null && session.IsManager
            ? session.Name : SaleEmployeeName(connection, transaction, employeeId);
        var storeName = ReceiptStoreName(connection, transaction);
        var soldAt = DateTimeOffset.Now;
        // The header is inserted first because each line and movement needs the sale Number it
        // returns.
        var number = ScalarLong(connection, transaction,
            """
            INSERT INTO Sales(RequestId, SoldAt, StoreName, Total, Method, Tendered, EmployeeId, EmployeeName, RetainedChange)
            VALUES ($id,$date,$store,$total,$method,$tendered,$employee,$name,$retained) RETURNING Number
            """,
            ("$id", requestId.ToString("D")), ("$date", Date(soldAt)), ("$store", storeName),
            ("$total", total), ("$method", (int)payment.Method), ("$tendered", payment.Tendered),
            ("$employee", employeeId), ("$name", employeeName), ("$retained", payment.RetainedChange));
        long soldCost = 0;
        var unpricedUnits = 0;
        foreach (var item in items)
        {
            // The guarded decrement refuses to take stock below zero; throwing here rolls back the
            // header and every earlier line.
            if (Execute(connection, transaction,
                "UPDATE Products SET Stock=Stock-$quantity WHERE Id=$id AND Stock >= $quantity",
                ("$quantity", item.Quantity), ("$id", item.ProductId)) != 1)
            {
                throw new ShopException($"الرصيد غير كافي للصنف «{item.Name}». راجع الكمية ثم حاول مرة تانية.");
            }
            var (cost, unknownQuantity) = ConsumeLots(connection, transaction,
                item.ProductId, item.Quantity);
            // The checked sums throw OverflowException instead of wrapping around.
            soldCost = checked(soldCost + cost);
            unpricedUnits = checked(unpricedUnits + unknownQuantity);
            Execute(connection, transaction,
                """
                INSERT INTO SaleLines(SaleNumber, ProductId, Name, Price, Quantity, KnownCost, UnpricedQuantity)
                VALUES ($sale,$product,$name,$price,$quantity,$cost,$unknown)
                """,
                ("$sale", number), ("$product", item.ProductId), ("$name", item.Name),
                ("$price", item.UnitPrice), ("$quantity", item.Quantity), ("$cost", cost),
                ("$unknown", unknownQuantity));
            Movement(connection, transaction, item.ProductId, -item.Quantity, "بيع", number, soldAt,
                unknownQuantity);
        }
        // The unpriced total is only known after the loop, so the header is updated afterwards.
        Execute(connection, transaction,
            "UPDATE Sales SET UnpricedUnits=$unknown WHERE Number=$number",
            ("$unknown", unpricedUnits), ("$number", number));
        // One entry per sale, keyed by its number: the cash or card account pairs with Sales for
        // the total, and Cost pairs with Stock for the known cost consumed.
        Post(connection, transaction, DateOnly.FromDateTime(soldAt.DateTime), $"بيع #{number}", "sale",
            number.ToString(CultureInfo.InvariantCulture), null,
            [.. Pair(payment.Method == PaymentMethod.Cash ? Accounts.Cash : Accounts.Card, Accounts.Sales, total),
             .. Pair(Accounts.Cost, Accounts.Stock, soldCost)]);
        // Change the customer leaves behind is booked separately as other income in cash.
        if (payment.RetainedChange > 0)
        {
            Post(connection, transaction, DateOnly.FromDateTime(soldAt.DateTime),
                $"باقي تركه العميل · فاتورة #{number}", "retained-change", Key(number), null,
                Pair(Accounts.Cash, Accounts.OtherIncome, payment.RetainedChange));
        }
        // A cart held under the same id is removed once it is sold.
        Execute(connection, transaction,
            "DELETE FROM HeldSales WHERE Id=$id", ("$id", requestId.ToString("D")));
        transaction.Commit();
        return new Receipt(
            number, requestId, soldAt, storeName,
            total, payment, [.. items]) { EmployeeId = employeeId, EmployeeName = employeeName };
    }

    /// <summary>
    /// Saves or replaces a parked cart under its id; it is refused when a sale with that id already
    /// exists.
    /// </summary>
    public void HoldSale(Guid id, IReadOnlyList<SaleItem> items)
    {
        ValidateCart(id, items);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var key = id.ToString("D");
        if (ScalarLong(connection, transaction,
            "SELECT count(*) FROM Sales WHERE RequestId=$id", ("$id", key)) != 0)
            throw new ShopException("الفاتورة دي اتباعت بالفعل.");
        // The upsert refreshes HeldAt, and the old lines are deleted before the new ones are
        // inserted, so holding the same id again replaces the cart instead of merging into it.
        Execute(connection, transaction, """
            INSERT INTO HeldSales(Id,HeldAt) VALUES ($id,$date)
            ON CONFLICT(Id) DO UPDATE SET HeldAt=excluded.HeldAt
            """, ("$id", key), ("$date", Date(DateTimeOffset.Now)));
        Execute(connection, transaction,
            "DELETE FROM HeldLines WHERE HeldId=$id", ("$id", key));
        foreach (var item in items)
            Execute(connection, transaction, """
                INSERT INTO HeldLines(HeldId, ProductId, Name, Price, Quantity) VALUES ($id,$product,$name,$price,$quantity)
                """, ("$id", key), ("$product", item.ProductId), ("$name", item.Name),
                    ("$price", item.UnitPrice), ("$quantity", item.Quantity));
        transaction.Commit();
    }

    public IReadOnlyList<HeldSale> ListHeldSales()
    {
        using var connection = Open();
        // Newest first, with item count and value summed from the lines; the inner join leaves out
        // a held sale that has no lines.
        using var command = Command(connection, null, """
            SELECT h.Id,h.HeldAt,SUM(l.Quantity),SUM(l.Price*l.Quantity)
            FROM HeldSales h JOIN HeldLines l ON h.Id=l.HeldId GROUP BY h.Id ORDER BY h.HeldAt DESC
            """);
        using var row = command.ExecuteReader();
        var held = new List<HeldSale>();
        while (row.Read()) held.Add(new(
            Guid.Parse(row.GetString(0)), ParseDate(row.GetString(1)),
            row.GetInt32(2), row.GetInt64(3)));
        return held;
    }

    public IReadOnlyList<SaleItem> GetHeldSale(Guid id)
    {
        using var connection = Open();
        // Ordering by rowid returns the lines in the order they were held.
        return ReadItems(connection, null,
            "SELECT ProductId,Name,Price,Quantity FROM HeldLines WHERE HeldId=$key ORDER BY rowid",
            id.ToString("D"));
    }

    public void DeleteHeldSale(Guid id)
    {
        using var connection = Open();
        Execute(connection, null, "DELETE FROM HeldSales WHERE Id=$id", ("$id", id.ToString("D")));
    }

    /// <summary>
    /// Either one receipt by number or all receipts, newest first, with at most 101 rows per call.
    /// Pass the smallest Number already shown as beforeNumber to fetch the next older page.
    /// </summary>
    public IReadOnlyList<Receipt> ReceiptHistory(
        long? number, long beforeNumber = long.MaxValue)
    {
        using var connection = Open();
        using var command = Command(connection, null,
            """
            SELECT Number,RequestId,SoldAt,StoreName,Total,Method,Tendered,EmployeeId,EmployeeName,RetainedChange FROM Sales
            WHERE ($number IS NULL OR Number=$number) AND Number < $before ORDER BY Number DESC LIMIT 101
            """,
            ("$number", number), ("$before", beforeNumber));
        using var row = command.ExecuteReader();
        var history = new List<Receipt>();
        while (row.Read()) history.Add(ReadReceipt(row));
        return history;
    }

    public Receipt? ReadReceipt(Guid requestId)
    {
        using var connection = Open();
        return GetReceipt(connection, null, requestId);
    }

    public string ReceiptStoreName()
    {
        using var connection = Open();
        return ReceiptStoreName(connection, null);
    }

    private string ReceiptStoreName(SqliteConnection connection, SqliteTransaction? transaction)
    {
        using var command = Command(connection, transaction, "SELECT ReceiptName FROM Shop WHERE Id=1");
        // Falls back to the licensed store name when no custom receipt name is stored.
        return command.ExecuteScalar() as string ?? license.StoreName;
    }

    public void SaveReceiptStoreName(string name, ShopSession manager)
    {
        RequireManager(manager);
        name = name.Trim();
        // After trimming, the name must be 1–100 characters with no control characters, which
        // keeps it on one receipt line.
        if (name.Length is < 1 or > 100 || name.Any(char.IsControl))
            throw new ShopException("اكتب اسم المحل من 1 إلى 100 حرف في سطر واحد.");
        using var connection = Open();
        Execute(connection, null, "UPDATE Shop SET ReceiptName=$name WHERE Id=1",
            ("$name", name));
    }

    public PrinterSettings Printer()
    {
        using var connection = Open();
        using var command = Command(connection, null,
            "SELECT Queue,Width,DrawerMode,DrawerPort,DrawerBaudRate,DrawerPin FROM Printer WHERE Id=1");
        using var row = command.ExecuteReader();
        // With no saved row, the defaults are no queue, width 80, drawer disabled, no port, 9600
        // baud and pin 0.
        return row.Read() ? new(row.GetString(0), row.GetInt32(1),
            (CashDrawerMode)row.GetInt32(2), row.GetString(3), row.GetInt32(4), row.GetInt32(5)) : new("", 80,
            CashDrawerMode.Disabled, "", 9600, 0);
    }
}
