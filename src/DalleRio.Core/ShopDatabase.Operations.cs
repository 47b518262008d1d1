/*
 * Records supplier purchases, supplier payments and customer sale returns in a SQLite store, and
 * reads pages of purchases, purchase lines and supplier ledger activity. Each writing method
 * checks its arguments before opening a connection. It then does every read, stock update, cost
 * lot, stock movement and journal posting inside one transaction that is committed only as the
 * last step, so a ShopException thrown partway leaves none of that work committed. Cash-paid
 * operations are checked against ReadCashBalance inside that same transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalleRio.Core;

public sealed partial class ShopDatabase {
    /// <summary>
    /// Steps run in this order: input and permission checks, request-id lookup, supplier and
    /// reference checks, purchase header, per-item stock and cost work, then one journal entry
    /// pairing Stock with the tender account for the whole total.
    /// </summary>
    public long ReceivePurchase(Guid requestId, long supplierId, string reference,
        PurchaseMethod method, IReadOnlyList<PurchaseItem> items, ShopSession? session = null) {
        // Trimming comes before the length check, so surrounding spaces don't count toward the
        // 80-character limit, and a reference of only spaces becomes empty.
        reference = reference.Trim();
        // Each product may appear only once, and the item count must be between 1 and 1000.
        if (requestId == Guid.Empty || reference.Length > 80 ||
            !Enum.IsDefined(typeof(PurchaseMethod), method) || items.Count is 0 or > 1000 ||
            items.Select(item => item.ProductId).Distinct().Count() != items.Count) {
            throw new ShopException("راجع المورد ورقم الفاتورة والبنود والتكاليف.");
        }
        // A null session skips this access check. However, the price rule below then rejects any
        // item that carries a NewSalePrice.
        if (session != null && (session.StoreId != license.StoreId || !session.CanAccess(ShopSection.Purchases))) {
            throw new ShopException("الحساب ده معندوش صلاحية المشتريات.");
        }
        if (items.Any(item => item.NewSalePrice.HasValue) && session?.CanAccess(ShopSection.Inventory) != true) {
            throw new ShopException("تعديل سعر البيع يتطلب صلاحية المخزون.");
        }
        // Items are validated before any connection is opened.
        foreach (var item in items) item.Validate();
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // If a purchase with this RequestId already exists, its number is returned at once and the
        // given items are not applied again. Repeating the call with the same id therefore adds no
        // stock and posts nothing.
        using (var existing = Command(connection, tx,
            "SELECT Number FROM Purchases WHERE RequestId=$id",
            ("$id", requestId.ToString("D"))))
            if (existing.ExecuteScalar() is long value) return value;
        var supplier = SupplierName(connection, tx, supplierId);
        // An empty reference skips the duplicate check, so a supplier may have several purchases
        // with no reference.
        if (reference.Length > 0 && ScalarLong(connection, tx,
            "SELECT COUNT(*) FROM Purchases WHERE SupplierId=$id AND Reference=$reference",
            ("$id", supplierId), ("$reference", reference)) > 0) {
            throw new ShopException("رقم الفاتورة مسجّل بالفعل لنفس المورد.");
        }
        // LINQ Sum over long uses checked arithmetic, so an overflowing total throws before
        // anything is inserted.
        var total = items.Sum(item => item.Total);
        var stamp = DateTimeOffset.Now;
        var day = DateOnly.FromDateTime(stamp.DateTime);
        // Only cash purchases are limited by the current cash balance.
        if (method == PurchaseMethod.Cash && total > ReadCashBalance(connection, tx))
            throw new ShopException("مبلغ الشراء أكبر من رصيد الخزنة الحالي.");
        var number = ScalarLong(connection, tx,
            "INSERT INTO Purchases(RequestId,SupplierId,Day,Reference,Method,Total)\n" +
            "VALUES($request,$supplier,$day,$reference,$method,$total) RETURNING Number",
            ("$request", requestId.ToString("D")), ("$supplier", supplierId),
            ("$day", Day(day)), ("$reference", reference), ("$method", (int)method),
            ("$total", total));
        foreach (var item in items) {
            // The catalog's cases per pallet must equal the item's value, and pallets times cases
            // must fit both in whole packs and in the carton count. Example: UnitsPerPack 12 and
            // Quantity 600 give 50 packs; 2 pallets of 24 cases (48) pass, while 3 pallets (72)
            // fail.
            if (item.Pallets > 0) {
                var product = FindProduct(connection, tx, item.ProductId)
                    ?? throw MissingProduct();
                if (product.Packaging.CasesPerPallet != item.CasesPerPallet ||
                    (long)item.Pallets * item.CasesPerPallet!.Value > item.Quantity / product.UnitsPerPack ||
                    (item.Carton is not null && (long)item.Pallets * item.CasesPerPallet!.Value > item.Carton.Count)) {
                    throw new ShopException("مواصفة بالتة الشحن اتغيّرت. راجع البند قبل الترحيل.");
                }
            }
            // COALESCE makes a missing product read as 0, so a missing product does not match a
            // positive carton size.
            if (item.Carton is not null && ScalarLong(connection, tx,
                "SELECT COALESCE((SELECT UnitsPerPack FROM Products WHERE Id=$id),0)",
                ("$id", item.ProductId)) != item.Carton.UnitsPerPack) {
                throw new ShopException("حجم الكرتونة اتغيّر أو الصنف غير موجود. راجع البند قبل الترحيل.");
            }
            // The guard keeps stock within int range, and the update affects one row only when the
            // product exists. A null NewSalePrice leaves Price unchanged.
            var stock = Execute(connection, tx,
                "UPDATE Products SET Stock=Stock+$quantity,Price=COALESCE($price,Price)\n" +
                "WHERE Id=$id AND Stock+$quantity<=2147483647",
                ("$id", item.ProductId), ("$quantity", item.Quantity),
                ("$price", item.NewSalePrice));
            if (stock != 1) throw new ShopException("الصنف غير موجود أو الكمية تتجاوز أقصى رصيد.");
            var lineTotal = item.Total;
            // INSERT…SELECT stores the product's name as it is at this moment. Pallet size is
            // stored only when pallets are recorded.
            Execute(connection, tx,
                "INSERT INTO PurchaseLines(PurchaseNumber,ProductId,Name,Quantity,UnitCost,CartonCount,CartonSize,CartonPrice,LineTotal,PalletCount,PalletCaseCount)\n" +
                "SELECT $number,Id,Name,$quantity,$cost,$count,$size,$price,$total,$pallets,$palletSize FROM Products WHERE Id=$id",
                ("$number", number), ("$id", item.ProductId),
                ("$quantity", item.Quantity), ("$cost", item.UnitCost),
                ("$count", item.Carton?.Count), ("$size", item.Carton?.UnitsPerPack),
                ("$price", item.Carton?.Price), ("$total", lineTotal),
                ("$pallets", item.Pallets), ("$palletSize", item.Pallets > 0 ? item.CasesPerPallet : null));
            // The line total is split into per-unit cost lots whose sum stays exact. Example: 1000
            // over 3 units gives perUnit 333 and a remainder of 1, so one unit is costed at 334
            // and two at 333 (334 + 666 = 1000).
            var perUnit = Math.DivRem(lineTotal, item.Quantity, out var extraCost);
            if (extraCost > 0) AddLot(connection, tx, item.ProductId, (int)extraCost, perUnit + 1);
            AddLot(connection, tx, item.ProductId, item.Quantity - (int)extraCost, perUnit);
            // The last argument is 0 here, while returns pass their unpriced quantity.
            Movement(connection, tx, item.ProductId, item.Quantity,
                $"شراء #{number}", null, stamp, 0);
        }
        // One entry covers the whole purchase, keyed by its number and tagged with the supplier
        // id. PaySupplier and SupplierLedger select journal lines by that SupplierId.
        Post(connection, tx, day, $"شراء #{number} · {supplier}", "purchase",
            Key(number), supplierId,
            Pair(Accounts.Stock, TenderAccount(method), total));
        tx.Commit();
        return number;
    }

    /// <summary>
    /// A payment may not exceed what is due, which is credit minus debit on account 210 across this
    /// supplier's entries. Example: a 5000 purchase posted there, followed by a 2000 payment,
    /// leaves 3000 due, so a payment of 3500 is rejected.
    /// </summary>
    public void PaySupplier(long supplierId, long amount,
        PurchaseMethod method, string memo) {
        memo = memo.Trim();
        // Only Cash and Bank are accepted here, so the tender account is never the payable account
        // itself.
        if (amount <= 0 || method is not (PurchaseMethod.Cash or PurchaseMethod.Bank) || memo.Length > 120)
            throw new ShopException("راجع مبلغ سداد المورد وطريقة الدفع.");
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        var supplier = SupplierName(connection, tx, supplierId);
        var due = ScalarLong(connection, tx,
            "SELECT COALESCE(SUM(l.Credit-l.Debit),0) FROM Journal j\n" +
            "JOIN JournalLines l ON l.EntryId=j.Id AND l.Account=210 WHERE j.SupplierId=$id",
            ("$id", supplierId));
        if (amount > due) throw new ShopException("مبلغ السداد أكبر من المستحق للمورد.");
        if (method == PurchaseMethod.Cash && amount > ReadCashBalance(connection, tx))
            throw new ShopException("مبلغ السداد أكبر من رصيد الخزنة الحالي.");
        // The memo is appended only when it is not empty.
        var text = memo.Length == 0 ? "سداد مورد · " + supplier : "سداد مورد · " + supplier + " · " + memo;
        // There is no request id or purchase number here, so each call posts under a fresh key
        // from NewKey.
        Post(connection, tx, Today(), text, "supplier-payment", NewKey(), supplierId,
            Pair(Accounts.Payable, TenderAccount(method), amount));
        tx.Commit();
    }

    /// <summary>
    /// The date range is inclusive. Results are ordered newest day first, then highest number. The
    /// inner join leaves out purchases whose supplier row is absent.
    /// </summary>
    public BusinessPage<Purchase> Purchases(DateOnly start, DateOnly end, int page) {
        using var connection = Open();
        using var command = Command(connection, null,
            "SELECT p.Number,p.Day,s.Name,p.Reference,p.Method,p.Total\n" +
            "FROM Purchases p JOIN Suppliers s ON p.SupplierId=s.Id WHERE p.Day BETWEEN $start AND $end\n" +
            "ORDER BY p.Day DESC,p.Number DESC LIMIT 61 OFFSET $offset",
            ("$start", Day(start)), ("$end", Day(end)), ("$offset", Offset(page)));
        return ReadPage(command, row => new Purchase(row.GetInt64(0), row.GetString(1),
            row.GetString(2), row.GetString(3), (PurchaseMethod)row.GetInt32(4), row.GetInt64(5)));
    }

    /// <summary>
    /// Lines come back in insertion order through rowid. A null CartonCount yields no carton, a
    /// null LineTotal yields a null RecordedTotal, and a null PalletCount reads as 0.
    /// </summary>
    public IReadOnlyList<PurchaseLine> PurchaseLines(long number) {
        using var connection = Open();
        using var command = Command(connection, null,
            "SELECT ProductId,Name,Quantity,UnitCost,CartonCount,CartonSize,CartonPrice,LineTotal,PalletCount,PalletCaseCount\n" +
            "FROM PurchaseLines WHERE PurchaseNumber=$number ORDER BY rowid",
            ("$number", number));
        return ReadRows(command, row => new PurchaseLine(row.GetInt64(0), row.GetString(1),
            row.GetInt32(2), row.GetInt64(3)) {
            Carton = row.IsDBNull(4) ? null : new CartonPurchase(row.GetInt32(4), row.GetInt32(5), row.GetInt64(6)),
            RecordedTotal = row.IsDBNull(7) ? null : row.GetInt64(7), Pallets = row.IsDBNull(8) ? 0 : row.GetInt32(8),
            CasesPerPallet = row.IsDBNull(9) ? null : row.GetInt32(9) });
    }

    /// <summary>
    /// The window function computes the running balance over all of the supplier's lines in
    /// chronological order before sorting and paging. As a result, a page's balances reflect the
    /// full history, not just the rows on that page.
    /// </summary>
    public BusinessPage<LedgerLine> SupplierLedger(long supplierId, int page) {
        using var connection = Open();
        using var command = Command(connection, null,
            "WITH activity AS (\n" +
            "    SELECT j.Id,j.Day,j.Memo,l.Debit,l.Credit,\n" +
            "        SUM(l.Credit-l.Debit) OVER (ORDER BY j.Day,j.Id,l.Id ROWS UNBOUNDED PRECEDING) AS Balance\n" +
            "    FROM Journal j JOIN JournalLines l ON l.EntryId=j.Id AND l.Account=210 WHERE j.SupplierId=$id\n" +
            ")\nSELECT Id,Day,Memo,Debit,Credit,Balance FROM activity ORDER BY Day DESC,Id DESC LIMIT 61 OFFSET $offset",
            ("$id", supplierId), ("$offset", Offset(page)));
        return ReadPage(command, ReadLedger);
    }

    /// <summary>
    /// Throws unless the supplier exists. The purchase and payment methods call this before writing
    /// anything.
    /// </summary>
    private static string SupplierName(Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction tx, long id) {
        using var command = Command(connection, tx, "SELECT Name FROM Suppliers WHERE Id=$id", ("$id", id));
        return command.ExecuteScalar() as string ?? throw new ShopException("اختار مورد مسجّل.");
    }

    /// <summary>
    /// Any method other than Cash or Bank posts against the payable account, which PaySupplier
    /// later draws down.
    /// </summary>
    private static int TenderAccount(PurchaseMethod method) => method switch {
        PurchaseMethod.Cash => Accounts.Cash,
        PurchaseMethod.Bank => Accounts.Bank,
        _ => Accounts.Payable
    };
    /// <summary>
    /// Runs two passes. The first loads the sold line for every requested product, and the second
    /// allocates quantity and cost. Only after both passes finish does anything get written.
    /// </summary>
    public SaleReturn ReturnSaleForUser(Guid requestId, long saleNumber,
        IReadOnlyList<SaleReturnLine> items, PaymentMethod method, string reason,
        ShopSession session) {
        RequireManager(session);
        // Quantities must be between 1 and 100000 per line, and each product may appear only once.
        if (requestId == Guid.Empty || saleNumber <= 0 || items.Count is 0 or > 1000 ||
            items.Any(item => item.ProductId <= 0 || item.Quantity is <= 0 or > 100000) ||
            items.Select(item => item.ProductId).Distinct().Count() != items.Count)
            throw new ShopException("راجع الفاتورة وبنود المرتجع.");
        reason = reason.Trim();
        if (reason.Length > 200 || reason.Length == 0 || !Enum.IsDefined(typeof(PaymentMethod), method))
            throw new ShopException("اكتب سبب المرتجع واختار طريقة رد المبلغ.");
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // Only checks that the sale exists. The Method value read here is not used further.
        using (var exists = Command(connection, tx,
            "SELECT Method FROM Sales WHERE Number=$number", ("$number", saleNumber))) {
            if (exists.ExecuteScalar() is not long) throw new ShopException("الفاتورة دي مش موجودة.");
        }
        var candidates = new List<(SaleReturnLine Request, string Name, long Price,
            int SoldQuantity, int SoldUnpriced, long SaleCost)>();
        // Each requested product must appear in the sale. If the product has more than one
        // matching row, only the first one read is used.
        foreach (var item in items) {
            using var lineCommand = Command(connection, tx,
                "SELECT Name,Price,Quantity,KnownCost,UnpricedQuantity FROM SaleLines\n" +
                "WHERE SaleNumber=$sale AND ProductId=$product",
                ("$sale", saleNumber), ("$product", item.ProductId));
            using var found = lineCommand.ExecuteReader();
            if (!found.Read()) throw new ShopException("الصنف ده مش موجود في الفاتورة.");
            candidates.Add((item, found.GetString(0), found.GetInt64(1), found.GetInt32(2), found.GetInt32(4), found.GetInt64(3)));
        }
        long total = 0;
        var stamp = DateTimeOffset.Now;
        var lines = new List<SaleReturnLine>(candidates.Count);
        var accounted = new List<(SaleReturnLine Request, string Name, long Price,
            int Known, int Unpriced, long Cost)>();
        foreach (var candidate in candidates) {
            // ReturnAllocation gives what earlier returns of this product from this sale already
            // took: total quantity, known-cost quantity, unpriced quantity and cost.
            var (already, returnedKnown, returnedUnpriced, returnedCost) =
                ReturnAllocation(connection, tx, saleNumber, candidate.Request.ProductId);
            int returnable = candidate.SoldQuantity - already;
            if (candidate.Request.Quantity > returnable)
                throw new ShopException(
                    string.Format("الكمية المتاحة للإرجاع من «{0}» هي {1}.", candidate.Name, returnable));
            // Unpriced units are returned first, and cost follows the share of remaining known
            // units. Example: 10 sold, 4 unpriced, cost 600. A first return of 5 takes 4 unpriced
            // and 1 known, costed round(600×1/6) = 100. A later return of 5 takes all 5 remaining
            // known units and the exact remaining 500, so no rounding residue is left behind.
            int remainingKnown = Math.Max(0, candidate.SoldQuantity - candidate.SoldUnpriced - returnedKnown);
            int remainingUnpriced = Math.Max(0, candidate.SoldUnpriced - returnedUnpriced);
            int unpricedNow = Math.Min(candidate.Request.Quantity, remainingUnpriced);
            int knownNow = candidate.Request.Quantity - unpricedNow;
            long remainingCost = Math.Max(0, candidate.SaleCost - returnedCost);
            long cost = knownNow == 0 || remainingKnown == 0 ? 0
                : knownNow == remainingKnown ? remainingCost
                : (long)decimal.Round((decimal)remainingCost * knownNow / remainingKnown,
                    MidpointRounding.AwayFromZero);
            // The refund uses the recorded sale price, with checked arithmetic so an overflow
            // throws.
            total = checked(total + candidate.Price * candidate.Request.Quantity);
            lines.Add(new SaleReturnLine(candidate.Request.ProductId, candidate.Name,
                candidate.Price, candidate.Request.Quantity));
            accounted.Add((candidate.Request, candidate.Name, candidate.Price,
                knownNow, unpricedNow, cost));
        }
        // Only cash refunds are limited by the cash balance. Every other method refunds through
        // the card account.
        if (method == PaymentMethod.Cash && total > ReadCashBalance(connection, tx))
            throw new ShopException("مبلغ المرتجع أكبر من رصيد الخزنة الحالي. سجّل إيداعًا أو استخدم ردًا من البنك.");
        var employee = session.Name;
        // EmployeeId is stored as null when the session has no employee, while the session name is
        // always stored.
        var returnId = ScalarLong(connection, tx,
            "INSERT INTO SaleReturns(RequestId,SaleNumber,ReturnedAt,EmployeeId,EmployeeName,Total,Method,Reason)\n" +
            "VALUES($request,$sale,$date,$employee,$name,$total,$method,$reason) RETURNING Id",
            ("$request", requestId.ToString("D")), ("$sale", saleNumber), ("$date", Date(stamp)),
            ("$employee", session.Employee?.Id), ("$name", employee), ("$total", total),
            ("$method", (int)method), ("$reason", reason));
        long costTotal = 0;
        int unknownTotal = 0;
        // For each line, this step records the return line, restores stock within int range, adds
        // cost lots for the known and unpriced units, and logs a movement carrying the unpriced
        // count.
        foreach (var entry in accounted) {
            var cost = entry.Cost;
            var unknown = entry.Unpriced;
            costTotal = checked(costTotal + cost);
            unknownTotal = checked(unknownTotal + unknown);
            Execute(connection, tx,
                "INSERT INTO SaleReturnLines(ReturnId,SaleNumber,ProductId,Name,Price,Quantity,KnownCost,UnpricedQuantity)\n" +
                "VALUES($return,$sale,$product,$name,$price,$quantity,$cost,$unknown)",
                ("$return", returnId), ("$sale", saleNumber), ("$product", entry.Request.ProductId),
                ("$name", entry.Name), ("$price", entry.Price),
                ("$quantity", entry.Request.Quantity), ("$cost", cost), ("$unknown", unknown));
            int update = Execute(connection, tx,
                "UPDATE Products SET Stock=Stock+$quantity WHERE Id=$product AND Stock+$quantity<=2147483647",
                ("$product", entry.Request.ProductId), ("$quantity", entry.Request.Quantity));
            if (update != 1) throw new ShopException("رصيد الصنف خرج عن النطاق المسموح.");
            AddReturnedLots(connection, tx, entry.Request.ProductId, entry.Known, cost, unknown);
            Movement(connection, tx, entry.Request.ProductId, entry.Request.Quantity,
                $"مرتجع بيع #{saleNumber}", null, stamp, unknown);
        }
        var refundAccount = method == PaymentMethod.Cash ? Accounts.Cash : Accounts.Card;
        // A single entry carries two pairs: Sales against the refund account for the refund total,
        // and Stock against Cost for the summed returned cost. No supplier is attached.
        Post(connection, tx, DateOnly.FromDateTime(stamp.DateTime), $"مرتجع بيع #{saleNumber}",
            "sale-return", Key(returnId), null,
            [.. Pair(Accounts.Sales, refundAccount, total),
             .. Pair(Accounts.Stock, Accounts.Cost, costTotal)]);
        tx.Commit();
        // The returned lines follow request order and carry the sale price, not the cost.
        return new SaleReturn(returnId, requestId, saleNumber, stamp, employee,
            total, method, reason, lines);
    }
}
