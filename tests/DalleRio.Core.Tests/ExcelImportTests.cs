using ClosedXML.Excel;

namespace DalleRio.Core.Tests;

public class ExcelImportTests
{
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

        var result = store.Db.ImportProductsFromExcel(file, store.Staff(ShopSection.Inventory), true, true);

        Assert.Equal(2, result.Added);
        var oil = Assert.Single(store.Db.SearchProducts("زيت", null!, 0).Items);
        Assert.Equal((12, SupplyMode.Case, "622100", "بقالة", 0L, 0), (oil.UnitsPerPack, oil.Packaging.Mode, oil.Barcode, oil.Department, oil.Price, oil.Stock));
        Assert.Equal(SupplyMode.Individual, Assert.Single(store.Db.SearchProducts("ارز", null!, 0).Items).Packaging.Mode);
    }
}
