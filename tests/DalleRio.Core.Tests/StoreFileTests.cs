namespace DalleRio.Core.Tests;

public class StoreFileTests
{
    [Fact]
    public void NewStoreFileIsCreatedAtTheCurrentVersionAndReopenedWithoutChange()
    {
        using var store = new TestStore();
        var id = store.Db.SaveProduct(null, new ProductDraft("سكر", "سكر ودقيق", "", 1500, null!), 4);

        store.Db.Initialize();

        Assert.Equal(12, store.Scalar("PRAGMA user_version"));
        Assert.Equal(4, store.Db.FindProduct(id)!.Stock);
        Assert.Single(Directory.GetFiles(store.Folder, "*.sqlite"));
    }
}
