using Microsoft.Data.Sqlite;

namespace DalleRio.Core.Tests;

/// <summary>A store data file in its own temporary folder, made with a store licence record.</summary>
sealed class TestStore : IDisposable
{
    public static readonly StoreLicense License = new(new string('A', 64), Guid.NewGuid(), "محل التجربة");
    public const string ManagerPassword = "كلمة سر المدير 2026";
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
    private ShopSession? manager;

    public TestStore(StoreLicense? license = null)
    {
        Db = new ShopDatabase(FilePath, license ?? License);
        Db.Initialize();
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("dallerio-").FullName;
    public string FilePath => Path.Combine(Folder, "shop.sqlite");
    public ShopDatabase Db { get; }

    /// <summary>Sets the manager password up once (it is slow on purpose) and returns the session.</summary>
    public ShopSession Manager() => manager ??= Db.SetUpManager(ManagerPassword);

    /// <summary>Signs in by badge as a new active employee with these sections.</summary>
    public ShopSession Staff(ShopSection sections) => Db.SignInEmployeeBadge(
        Db.SaveEmployee(null, "موظف " + (int)sections, true, sections, manager: manager).Barcode);

    public long Product(string name, long price, int stock, string barcode = "", int unitsPerPack = 1,
        string category = "أصناف متنوعة") =>
        Db.SaveProduct(null, new ProductDraft(name, category, barcode, price, null!) { UnitsPerPack = unitsPerPack }, stock);

    public int Stock(long product) => Db.FindProduct(product)!.Stock;

    /// <summary>Sells one line for exactly its total in cash.</summary>
    public Receipt Sell(ShopSession session, long product, long price, int quantity) =>
        Db.CompleteSaleForUser(Guid.NewGuid(), [new SaleItem(product, "صنف " + product, price, quantity)],
            new Payment(PaymentMethod.Cash, price * quantity), session);

    /// <summary>Runs SQL on this store's file, or on another file in its folder.</summary>
    public object? Sql(string sql, string? file = null)
    {
        using var connection = new SqliteConnection($"Data Source={file ?? FilePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    public long Scalar(string sql) => (long)Sql(sql)!;

    public void Dispose() => Directory.Delete(Folder, true);
}
