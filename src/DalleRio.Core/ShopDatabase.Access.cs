/*
 * Purchase returns, return lookups and sign-in credentials for the shop database. A purchase
 * return checks every requested line against the supplier invoice and against what was already
 * returned. It then writes the return header, lowers stock, writes the lines and posts the ledger
 * entry, all in one transaction that commits only at the end. Manager and emergency employee
 * passwords are stored as a 16-byte random salt followed by a 32-byte PBKDF2-SHA256 hash. Each
 * sign-in checks a password against that layout and returns a ShopSession tied to the licensed
 * store.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DalleRio.Core;

public sealed partial class ShopDatabase {
    /// <summary>
    /// Any exception before Commit leaves the transaction uncommitted, so disposing it discards the
    /// header, stock and ledger writes made so far.
    /// </summary>
    public PurchaseReturn ReturnPurchaseForUser(
        Guid requestId,
        long purchaseNumber,
        IReadOnlyList<PurchaseReturnLine> items,
        PurchaseMethod method,
        string reason,
        ShopSession session) {
        RequireManager(session);
        // A return needs 1 to 1000 lines, each with a positive product id and a quantity from 1 to
        // 100000, and no product may appear twice. The duplicate rule keeps the per-product checks
        // below from counting the same product twice.
        if (requestId == Guid.Empty || purchaseNumber <= 0 || items.Count is 0 or > 1000 ||
            items.Any(item => item.ProductId <= 0 || item.Quantity is <= 0 or > 100000) ||
            items.Select(item => item.ProductId).Distinct().Count() != items.Count)
            throw new ShopException("راجع فاتورة المورد وبنود المرتجع.");
        reason = reason.Trim();
        if (reason.Length is 0 or > 200 || !Enum.IsDefined(typeof(PurchaseMethod), method))
            throw new ShopException("اكتب سبب المرتجع واختار طريقة التسوية.");
        using SqliteConnection connection = Open();
        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand supplierCommand = Command(connection, transaction,
            "SELECT p.SupplierId,s.Name FROM Purchases p JOIN Suppliers s ON s.Id=p.SupplierId WHERE p.Number=$number",
            ("$number", purchaseNumber));
        using SqliteDataReader supplierReader = supplierCommand.ExecuteReader();
        // The supplier id and name come from the invoice, not from the caller. The name is used in
        // the ledger description and in the returned record.
        if (!supplierReader.Read()) throw new ShopException("فاتورة المورد دي مش موجودة.");
        long supplierId=supplierReader.GetInt64(0);
        string supplierName=supplierReader.GetString(1);
        // Each tuple pairs the requested line with the name, unit cost and purchased quantity read
        // from the invoice line. This first loop only fails on a product missing from the invoice
        // and writes nothing.
        var prepared=new List<(PurchaseReturnLine line,string name,long cost,int purchased)>();
        foreach(PurchaseReturnLine requested in items) {
            using SqliteCommand purchaseCommand=Command(connection,transaction,
                "SELECT Name,Quantity,UnitCost FROM PurchaseLines WHERE PurchaseNumber=$purchase AND ProductId=$product",
                ("$purchase",purchaseNumber),("$product",requested.ProductId));
            using SqliteDataReader purchaseReader=purchaseCommand.ExecuteReader();
            if(!purchaseReader.Read()) throw new ShopException("الصنف ده مش موجود في فاتورة المورد.");
            prepared.Add((requested,purchaseReader.GetString(0),purchaseReader.GetInt64(2),purchaseReader.GetInt32(1)));
        }
        long total=0; DateTimeOffset now=DateTimeOffset.Now;
        foreach(var item in prepared) {
            // Quantities from earlier returns of this invoice are subtracted. For example, 10
            // purchased with 4 already returned leaves 6, so a request for 7 fails.
            long returned=ScalarLong(connection,transaction,"SELECT COALESCE(SUM(Quantity),0) FROM PurchaseReturnLines WHERE PurchaseNumber=$purchase AND ProductId=$product",
                ("$purchase",purchaseNumber),("$product",item.line.ProductId));
            int available=item.purchased-checked((int)returned);
            if(item.line.Quantity>available) throw new ShopException($"الكمية المتاحة للإرجاع من «{item.name}» هي {available}.");
            // The checked arithmetic turns an overflowing total into an exception instead of a
            // wrapped value.
            total=checked(total+item.cost*item.line.Quantity);
        }
        // A cash refund can't exceed the current cash balance read inside the same transaction.
        if(method==PurchaseMethod.Cash && total>ReadCashBalance(connection,transaction))
            throw new ShopException("مبلغ رد المورد أكبر من رصيد الخزنة الحالي.");
        // The new header's Id, taken from RETURNING, becomes the return number that links the
        // return lines and the ledger key.
        long returnNumber=ScalarLong(connection,transaction,
            "INSERT INTO PurchaseReturns(RequestId,PurchaseNumber,SupplierId,ReturnedAt,EmployeeId,EmployeeName,Total,Method,Reason)\n"+
            "VALUES($request,$purchase,$supplier,$date,$employee,$name,$total,$method,$reason) RETURNING Id",
            ("$request",requestId.ToString("D")),("$purchase",purchaseNumber),("$supplier",supplierId),("$date",Date(now)),
            ("$employee",session.Employee?.Id),("$name",session.Name),("$total",total),("$method",(int)method),("$reason",reason));
        foreach(var item in prepared) {
            // The Stock>=$quantity guard makes the update touch zero rows when stock is short, so
            // a changed row count aborts the whole return.
            if(Execute(connection,transaction,"UPDATE Products SET Stock=Stock-$quantity WHERE Id=$product AND Stock>=$quantity",
                ("$quantity",item.line.Quantity),("$product",item.line.ProductId))!=1)
                throw new ShopException("رصيد «"+item.name+"» لا يكفي لتنفيذ المرتجع.");
            // The same quantity is then taken from the product's cost lots.
            ConsumeLots(connection,transaction,item.line.ProductId,item.line.Quantity);
            Execute(connection,transaction,
                "INSERT INTO PurchaseReturnLines(ReturnId,PurchaseNumber,ProductId,Name,Quantity,UnitCost,Total)\n"+
                "VALUES($return,$purchase,$product,$name,$quantity,$cost,$total)",
                ("$return",returnNumber),("$purchase",purchaseNumber),("$product",item.line.ProductId),("$name",item.name),
                ("$quantity",item.line.Quantity),("$cost",item.cost),("$total",item.cost*item.line.Quantity));
            // The movement records a negative quantity for the product, with the invoice number in
            // its description.
            Movement(connection,transaction,item.line.ProductId,-item.line.Quantity,$"مرتجع شراء #{purchaseNumber}",null,now,0);
        }
        // A refund method other than Cash or Bank falls back to the payable account.
        int ledger=method switch {PurchaseMethod.Cash=>Accounts.Cash,PurchaseMethod.Bank=>Accounts.Bank,_=>Accounts.Payable};
        // The return total is posted as a pair between the chosen account and stock, keyed by the
        // return number and the supplier.
        Post(connection,transaction,DateOnly.FromDateTime(now.DateTime),$"مرتجع شراء #{purchaseNumber} · {supplierName}","purchase-return",Key(returnNumber),supplierId,Pair(ledger,Accounts.Stock,total));
        transaction.Commit();
        // The returned lines carry the invoice's name and unit cost in place of whatever the
        // caller sent.
        return new PurchaseReturn(returnNumber,requestId,purchaseNumber,supplierName,now,session.Name,total,method,reason,
            prepared.Select(item => item.line with {Name=item.name,UnitCost=item.cost}).ToArray());
    }

    /// <summary>
    /// Lines are left empty here. Only the header of each return for the sale is read, ordered by
    /// Id.
    /// </summary>
    public IReadOnlyList<SaleReturn> SaleReturns(long saleNumber) {
        using SqliteConnection connection=Open();
        using SqliteCommand command=Command(connection,null,
            "SELECT Id,RequestId,SaleNumber,ReturnedAt,EmployeeName,Total,Method,Reason\n"+
            "FROM SaleReturns WHERE SaleNumber=$sale ORDER BY Id",("$sale",saleNumber));
        using SqliteDataReader reader = command.ExecuteReader();
        var result=new List<SaleReturn>();
        while(reader.Read()) result.Add(new SaleReturn(reader.GetInt64(0),Guid.Parse(reader.GetString(1)),reader.GetInt64(2),
            ParseDate(reader.GetString(3)),reader.GetString(4),reader.GetInt64(5),(PaymentMethod)reader.GetInt32(6),reader.GetString(7),Array.Empty<SaleReturnLine>()));
        return result;
    }

    /// <summary>
    /// The result maps product id to the total quantity already returned from the sale. Products
    /// never returned are absent, not zero.
    /// </summary>
    public IReadOnlyDictionary<long,int> SaleReturnedQuantities(long saleNumber) {
        using SqliteConnection connection=Open();
        using SqliteCommand command=Command(connection,null,
            "SELECT ProductId,COALESCE(SUM(Quantity),0) FROM SaleReturnLines WHERE SaleNumber=$sale GROUP BY ProductId",("$sale",saleNumber));
        using SqliteDataReader reader = command.ExecuteReader();
        var result=new Dictionary<long,int>();
        while(reader.Read()) result[reader.GetInt64(0)]=reader.GetInt32(1);
        return result;
    }

    /// <summary>
    /// Does the same as SaleReturnedQuantities, but summed over the return lines of a supplier
    /// invoice.
    /// </summary>
    public IReadOnlyDictionary<long,int> PurchaseReturnedQuantities(long purchaseNumber) {
        using SqliteConnection connection=Open();
        using SqliteCommand command=Command(connection,null,
            "SELECT ProductId,COALESCE(SUM(Quantity),0) FROM PurchaseReturnLines WHERE PurchaseNumber=$purchase GROUP BY ProductId",
            ("$purchase",purchaseNumber));
        using SqliteDataReader reader=command.ExecuteReader();
        var result=new Dictionary<long,int>();
        while(reader.Read()) result[reader.GetInt64(0)]=reader.GetInt32(1);
        return result;
    }

    /// <summary>
    /// The query always yields one aggregate row, so the unchecked Read still positions the reader.
    /// Known is the returned quantity minus the unpriced part, Unknown is the unpriced part, and
    /// KnownCost is their summed known cost. A product with no returns gives all zeros.
    /// </summary>
    private static (int Returned, int Known, int Unknown, long KnownCost) ReturnAllocation(SqliteConnection connection, SqliteTransaction tx,
        long saleNumber, long productId) {
        using SqliteCommand command = Command(connection, tx,
            "SELECT COALESCE(SUM(Quantity),0),COALESCE(SUM(Quantity-UnpricedQuantity),0),\n" +
            "    COALESCE(SUM(UnpricedQuantity),0),COALESCE(SUM(KnownCost),0)\n" +
            "FROM SaleReturnLines WHERE SaleNumber=$sale AND ProductId=$product",
            ("$sale", saleNumber), ("$product", productId));
        using SqliteDataReader reader = command.ExecuteReader(); reader.Read();
        return (reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt64(3));
    }

    /// <summary>
    /// Unpriced units go back as one lot with a null cost. Known units are split so that the lot
    /// costs add up to knownCost exactly.
    /// </summary>
    private static void AddReturnedLots(SqliteConnection connection, SqliteTransaction tx, long productId,
        int knownUnits, long knownCost, int unknownUnits) {
        if (unknownUnits > 0) AddLot(connection, tx, productId, unknownUnits, null);
        if (knownUnits <= 0) return;
        // For example, knownCost 10 over 3 units gives base 3 with remainder 1. That makes a lot
        // of 2 units at 3 and a lot of 1 unit at 4, and 2×3+4 = 10.
        long baseCost = Math.DivRem(knownCost, knownUnits, out long remainder);
        if (knownUnits - remainder > 0) AddLot(connection, tx, productId, knownUnits - (int)remainder, baseCost);
        if (remainder > 0) AddLot(connection, tx, productId, (int)remainder, baseCost + 1);
    }

    /// <summary>
    /// This step adds employee section flags (1–255, default 1) and an optional emergency
    /// credential. It also creates ManagerAccess, which CHECK(Id=1) limits to a single row, and
    /// sets user_version to 4.
    /// </summary>
    private static void UpgradeAccess(SqliteConnection connection, SqliteTransaction transaction) => Execute(connection, transaction,
        "ALTER TABLE Employees ADD COLUMN Sections INTEGER NOT NULL DEFAULT 1 CHECK(Sections BETWEEN 1 AND 255);\n" +
        "ALTER TABLE Employees ADD COLUMN EmergencyCredential BLOB;\n" +
        "CREATE TABLE ManagerAccess (\n" +
        "    Id INTEGER PRIMARY KEY CHECK(Id=1),\n" +
        "    Credential BLOB NOT NULL\n" +
        ");\n" +
        "PRAGMA user_version=4;");

    public bool HasManagerPassword() {
        using SqliteConnection connection=Open();
        return ReadManagerCredential(connection,null)!=null;
    }

    public ShopSession SetUpManager(string password) {
        // The minimum password length passed here is SchemaVersion.
        byte[] credential=HashPassword(password,SchemaVersion);
        using SqliteConnection connection=Open();
        // INSERT OR IGNORE changes no row when a manager credential already exists, so a second
        // setup is refused instead of overwriting it.
        if(Execute(connection,null,"INSERT OR IGNORE INTO ManagerAccess VALUES(1,$credential)",("$credential",credential))!=1)
            throw new ShopException("كلمة سر المدير اتحددت بالفعل.");
        return new(license.StoreId,null);
    }

    public ShopSession SignInManager(string password) {
        using SqliteConnection connection=Open();
        // A missing credential makes CheckPassword return false, so signing in before setup
        // reports incorrect credentials.
        if(!CheckPassword(password,ReadManagerCredential(connection,null))) throw IncorrectCredentials();
        return new(license.StoreId,null);
    }

    public void ChangeManagerPassword(ShopSession manager,string currentPassword,string newPassword) {
        RequireManager(manager);
        using SqliteConnection connection=Open();
        using SqliteTransaction transaction=connection.BeginTransaction();
        // The current password is verified inside the same transaction that writes the new hash.
        if(!CheckPassword(currentPassword,ReadManagerCredential(connection,transaction))) throw IncorrectCredentials();
        WriteManagerCredential(connection,transaction,HashPassword(newPassword,SchemaVersion));
        transaction.Commit();
    }

    public ShopSession SignInEmployeeBadge(string barcode) {
        Employee? employee=FindEmployeeBarcode(barcode);
        // An unknown badge and a deactivated employee get the same refusal.
        if(employee==null || !employee.Active) throw new ShopException("بطاقة الموظف غير مسجّلة أو موقوفة.");
        return new(license.StoreId,employee);
    }

    /// <summary>
    /// The list holds only active employees who have an emergency password, sorted by name without
    /// regard to case, then by Id.
    /// </summary>
    public IReadOnlyList<(long Id,string Name)> EmergencyEmployees() {
        using SqliteConnection connection=Open();
        using SqliteCommand command=Command(connection,null,
            "SELECT Id,Name FROM Employees WHERE Active=1 AND EmergencyCredential IS NOT NULL\n"+
            "ORDER BY Name COLLATE NOCASE,Id");
        return ReadRows(command,row=>(row.GetInt64(0),row.GetString(1)));
    }

    public ShopSession SignInEmployeeEmergency(long id,string password) {
        using SqliteConnection connection=Open();
        using SqliteCommand command=Command(connection,null,
            "SELECT Id,Name,Barcode,Active,Sections,EmergencyCredential IS NOT NULL,EmergencyCredential\n"+
            "FROM Employees WHERE Id=$id AND Active=1 AND EmergencyCredential IS NOT NULL",("$id",id));
        using SqliteDataReader reader=command.ExecuteReader();
        // The query already requires the employee to be active and to have a credential. Column 6
        // holds the stored salt and hash, and ReadEmployee reads the session's employee from the
        // same row.
        if(!reader.Read() || !CheckPassword(password,(byte[])reader.GetValue(6))) throw IncorrectCredentials();
        return new(license.StoreId,ReadEmployee(reader));
    }

    private void RequireManager(ShopSession? session) {
        // A null session, a non-manager session or a session issued for another store id are all
        // refused.
        if(session==null || !session.IsManager || session.StoreId!=license.StoreId)
            throw new ShopException("العملية دي متاحة للمدير فقط.");
    }

    private static byte[]? ReadManagerCredential(SqliteConnection connection,SqliteTransaction? transaction) {
        using SqliteCommand command=Command(connection,transaction,"SELECT Credential FROM ManagerAccess WHERE Id=1");
        return command.ExecuteScalar() as byte[];
    }

    private static void WriteManagerCredential(SqliteConnection connection,SqliteTransaction transaction,byte[] credential) =>
        Execute(connection,transaction,
            "INSERT INTO ManagerAccess VALUES(1,$credential)\n"+
            "ON CONFLICT(Id) DO UPDATE SET Credential=excluded.Credential",("$credential",credential));

    /// <summary>
    /// Passwords longer than 128 characters or made only of whitespace are refused. The credential
    /// is built as 16 salt bytes followed by 32 hash bytes.
    /// </summary>
    private static byte[] HashPassword(string password,int minimum) {
        if(password.Length<minimum || password.Length>128 || string.IsNullOrWhiteSpace(password))
            throw new ShopException($"اكتب كلمة سر من {minimum} إلى 128 حرف.");
        byte[] salt=new byte[16];
        using(var random=RandomNumberGenerator.Create()) random.GetBytes(salt);
        byte[] hash=DerivePassword(password,salt);
        var credential=new byte[salt.Length+hash.Length]; int offset=0;
        salt.CopyTo(credential.AsSpan(offset,salt.Length)); offset+=salt.Length;
        hash.CopyTo(credential.AsSpan(offset,hash.Length));
        return credential;
    }

    private static bool CheckPassword(string password,byte[]? credential) {
        // Only a 48-byte credential is accepted. Bytes 0–15 are the salt and bytes 16–47 are the
        // expected hash.
        if(password.Length<1 || password.Length>128 || credential==null || credential.Length!=48) return false;
        byte[] attempt=DerivePassword(password,credential.AsSpan(0,16));
        // The XOR differences are ORed across all 32 bytes without an early exit, so the
        // comparison takes the same time wherever a mismatch occurs.
        int difference=0;
        for(int i=0;i<attempt.Length;i++) difference|=attempt[i]^credential[i+16];
        Array.Clear(attempt,0,attempt.Length);
        return difference==0;
    }

    private static byte[] DerivePassword(string password,ReadOnlySpan<byte> salt) {
        // PBKDF2 with SHA-256 and 600000 iterations yields the 32-byte hash.
        using var key=new Rfc2898DeriveBytes(password,salt.ToArray(),600_000,HashAlgorithmName.SHA256);
        return key.GetBytes(32);
    }

    private static ShopException IncorrectCredentials() => new("بيانات الدخول غير صحيحة.");
}
