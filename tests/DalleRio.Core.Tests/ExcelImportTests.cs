using System.IO.Compression;
using ClosedXML.Excel;

namespace DalleRio.Core.Tests;

public class ExcelImportTests
{
    /// <summary>
    /// Every cell is written as text with row 0 as the header row. The file is always
    /// products.xlsx, and the images test depends on that name.
    /// </summary>
    static string Workbook(string folder, params string[][] rows)
    {
        var file = Path.Combine(folder, "products.xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("الأصناف");
        for (var row = 0; row < rows.Length; row++)
            for (var column = 0; column < rows[row].Length; column++)
                sheet.Cell(row + 1, column + 1).Value = rows[row][column];
        workbook.SaveAs(file);
        return file;
    }

    [Fact]
    public void ImportedProductsAreFoundBySearch()
    {
        using var store = new TestStore();
        var file = Workbook(store.Folder,
            ["اسم الصنف", "الفئة", "الباركود", "عدد الكرتونة", "التوريد"],
            ["زيت عباد", "زيوت وسمن", "622100", "12", ""],
            ["أرز مصري", "أرز ومكرونة", "", "", "شكارة"]);

        // The sheet has no price or stock columns, so both products come in at price 0 and stock
        // 0.
        var result = store.Db.ImportProductsFromExcel(file, store.Staff(ShopSection.Inventory), true, true);

        Assert.Equal(2, result.Added);
        var oil = Assert.Single(store.Db.SearchProducts("زيت", null!, 0).Items);
        // The department "بقالة" is not in the sheet; it comes from the category. A pack count of
        // 12 gives Case supply.
        Assert.Equal((12, SupplyMode.Case, "622100", "بقالة", 0L, 0), (oil.UnitsPerPack, oil.Packaging.Mode, oil.Barcode, oil.Department, oil.Price, oil.Stock));
        // Searching "ارز" without the hamza still finds "أرز". A row with "شكارة" and no pack
        // count is imported as Individual.
        Assert.Equal(SupplyMode.Individual, Assert.Single(store.Db.SearchProducts("ارز", null!, 0).Items).Packaging.Mode);
    }

    /// <summary>The first bytes of a 2 by 2 PNG: enough for the importer's thumbnail check.</summary>
    static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 2, 0, 0, 0, 2, 8, 6, 0, 0, 0];

    [Fact]
    public void ImageIsTakenFromTheImagesZipBesideTheWorkbook()
    {
        using var store = new TestStore();
        var file = Workbook(store.Folder, ["الصنف", "الفئة", "التوريد", "الصورة"], ["شاي", "شاي وقهوة", "بالقطعة", "tea.png"]);
        // The zip has the workbook's name with ".images.zip" and sits in the same folder. The
        // image column names an entry inside it.
        using (var zip = ZipFile.Open(Path.Combine(store.Folder, "products.images.zip"), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("tea.png").Open())
            entry.Write(Png);

        var result = store.Db.ImportProductsFromExcel(file, store.Staff(ShopSection.Inventory), true, true);

        Assert.Equal((1, 1, 0), (result.Added, result.ImagesSaved, result.UnavailableImages));
        var tea = Assert.Single(store.Db.SearchProducts("شاي", null!, 0).Items);
        Assert.Equal(Png, store.Db.ProductImage(tea.Id));
    }

    [Fact]
    public void BarcodeClaimedByTwoProductsIsDroppedAndRowsWithoutSupplyKindWait()
    {
        using var store = new TestStore();
        var file = Workbook(store.Folder,
            ["اسم الصنف", "الفئة", "الباركود", "التوريد"],
            ["شاي", "شاي وقهوة", "111", "بالقطعة"],
            ["قهوة", "شاي وقهوة", "111", "بالقطعة"],
            ["سكر", "سكر ودقيق", "", ""]);

        var result = store.Db.ImportProductsFromExcel(file, store.Staff(ShopSection.Inventory), true, true);

        // Both rows that share 111 count as conflicts and neither is added. The sugar row has no
        // supply kind, so it is deferred rather than added.
        Assert.Equal((0, 2, 1), (result.Added, result.BarcodeConflicts, result.DeferredPackaging));
        Assert.Empty(store.Db.SearchProducts("", null!, 0).Items);
        // The short overload run by a Cashier-section employee must be refused.
        Assert.Throws<ShopException>(() => store.Db.ImportProductsFromExcel(file, store.Staff(ShopSection.Cashier)));
    }
}
