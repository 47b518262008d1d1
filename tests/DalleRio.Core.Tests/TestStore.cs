using Microsoft.Data.Sqlite;

namespace DalleRio.Core.Tests;

/// <summary>A store data file in its own temporary folder, made with a store licence record.</summary>
sealed class TestStore : IDisposable
{
    public static readonly StoreLicense License = new(new string('A', 64), Guid.NewGuid(), "محل التجربة");

    public TestStore(StoreLicense? license = null)
    {
        Db = new ShopDatabase(FilePath, license ?? License);
        Db.Initialize();
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("dallerio-").FullName;
    public string FilePath => Path.Combine(Folder, "shop.sqlite");
    public ShopDatabase Db { get; }

    /// <summary>Signs in by badge as a new active employee with these sections.</summary>
    public ShopSession Staff(ShopSection sections) =>
        Db.SignInEmployeeBadge(Db.SaveEmployee(null, "موظف " + sections, true, sections).Barcode);

    public long Scalar(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={FilePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar()!;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
