/*
 * Covers the life of the store's SQLite file. A new file opens at schema version 12, and an older
 * file is copied aside and then upgraded. Backups and files belonging to another store, or plain
 * SQLite files without store tables, are refused. A backup restores over changed data but may
 * never be written onto the live file or its WAL file. Each test works in its own temporary folder
 * from TestStore, which is deleted on dispose.
 */
namespace DalleRio.Core.Tests;

public class StoreFileTests
{
    [Fact]
    public void NewStoreFileIsCreatedAtTheCurrentVersionAndReopenedWithoutChange()
    {
        using var store = new TestStore();
        var id = store.Product("سكر", 1500, 4);

        // Initializing an already current file again must leave its data and version alone.
        store.Db.Initialize();

        Assert.Equal(12, store.Scalar("PRAGMA user_version"));
        Assert.Equal(4, store.Stock(id));
        // No upgrade happened, so no backup copy was written beside the data file.
        Assert.Single(Directory.GetFiles(store.Folder, "*.sqlite"));
    }

    [Fact]
    public void OlderStoreFileIsBackedUpThenUpgraded()
    {
        using var store = new TestStore();
        var id = store.Product("مياه", 500, 24, unitsPerPack: 12);
        // Dropping the packaging columns and setting the version to 11 makes the file look like an
        // older schema.
        store.Sql("""
            ALTER TABLE Products DROP COLUMN SupplyMode; ALTER TABLE Products DROP COLUMN CasesPerPallet;
            ALTER TABLE Products DROP COLUMN CaseInnerUnits; ALTER TABLE Products DROP COLUMN SellingUnit;
            ALTER TABLE Products DROP COLUMN PackingSource; ALTER TABLE Products DROP COLUMN PackingNotes;
            ALTER TABLE PurchaseLines DROP COLUMN PalletCount; ALTER TABLE PurchaseLines DROP COLUMN PalletCaseCount;
            PRAGMA user_version=11;
            """);

        store.Db.Initialize();

        Assert.Equal(12, store.Scalar("PRAGMA user_version"));
        // The upgrade first copies the file under a before-packaging- name.
        Assert.Single(Directory.GetFiles(store.Folder, "before-packaging-*.sqlite"));
        var product = store.Db.FindProduct(id)!;
        // The stock of 24 survives, and a product with 12 units per pack comes out in case mode.
        Assert.Equal((24, SupplyMode.Case), (product.Stock, product.Packaging.Mode));
    }

    [Fact]
    public void ForeignFilesAreRefused()
    {
        using var store = new TestStore();
        // This store differs from the first only by its StoreId.
        using var other = new TestStore(TestStore.License with { StoreId = Guid.NewGuid() });
        var id = store.Product("سكر", 1500, 4);
        var backup = Path.Combine(store.Folder, "other-store.smbackup");
        other.Db.CreateBackup(backup);

        // A backup from another store is refused, and the failed restore leaves current data
        // intact.
        Assert.Throws<ShopException>(() => store.Db.RestoreBackup(backup));
        Assert.Equal(4, store.Stock(id));
        // Opening another store's live file under this licence is refused as well.
        Assert.Throws<ShopException>(() => new ShopDatabase(other.FilePath, TestStore.License).Initialize());
        var notes = Path.Combine(store.Folder, "notes.sqlite");
        store.Sql("CREATE TABLE Notes (Text TEXT)", notes);
        // A SQLite file without the store's tables is not accepted as a store file.
        Assert.Throws<ShopException>(() => new ShopDatabase(notes, TestStore.License).Initialize());
    }

    [Fact]
    public void BackupIsRestoredAndNeverWrittenOntoTheLiveFile()
    {
        using var store = new TestStore();
        var id = store.Product("سكر", 1500, 4);
        var backup = Path.Combine(store.Folder, "shop.smbackup");
        store.Db.CreateBackup(backup);
        // After the backup, stock goes from 4 to 1, so the restore has something to undo.
        store.Db.AdjustStock(id, -3, "تالف");

        // Returns the path where the replaced file was kept.
        var previous = store.Db.RestoreBackup(backup);

        Assert.Equal(4, store.Stock(id));
        Assert.True(File.Exists(previous));
        Assert.Throws<ShopException>(() => store.Db.CreateBackup(store.FilePath));
        // The live file's -wal sidecar is refused as a target, the same as the file itself.
        Assert.Throws<ShopException>(() => store.Db.CreateBackup(store.FilePath + "-wal"));
    }
}
