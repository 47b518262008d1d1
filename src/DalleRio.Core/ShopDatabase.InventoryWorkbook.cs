/*
 * Turns the first worksheet of an Excel workbook into inventory import rows. Header cell text is
 * mapped to column numbers once, and each later used row is then read through those numbers. Its
 * supply text becomes a SupplyMode, and its cells are packed into a ProductDraft with
 * SupplyPackaging, inside an InventoryImportRow that keeps the sheet row number.
 */
using System.Diagnostics.CodeAnalysis;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Data.Sqlite;
using OpenXmlSpreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace DalleRio.Core;

public sealed partial class ShopDatabase
{
    /// <summary>
    /// Reads the product rows of the first worksheet. Its first used row is the header; only the
    /// name and category columns are required. Prices are not read: an import brings master data
    /// only.
    /// </summary>
    private static List<InventoryImportRow> ReadInventoryWorkbook(string filePath)
    {
        using var workbook = new XLWorkbook(filePath);
        var sheet = workbook.Worksheet(1);
        var header = sheet.FirstRowUsed();
        // ToLookup tolerates repeated headings. A sheet with no used row gives an empty lookup, so
        // the required-column checks below report the problem instead of a null failure.
        var cells = (header?.CellsUsed() ?? Enumerable.Empty<IXLCell>()).ToLookup(cell => CellText(cell), cell => cell.Address.ColumnNumber);
        int name = Column(cells, "اسم الصنف", "الصنف"), category = Column(cells, "الفئة");
        if (name == 0) throw new ShopException("ملف Excel لازم يحتوي عمود «اسم الصنف».");
        if (category == 0) throw new ShopException("ملف Excel لازم يحتوي عمود «الفئة».");
        // These columns are optional; unlike name and category, a missing one raises no error
        // here.
        int department = Column(cells, "القسم"), barcode = Column(cells, "الباركود"),
            pack = Column(cells, "عدد الكرتونة"), pallet = Column(cells, "عدد البالتة"),
            inner = Column(cells, "الوحدات الداخلية"), supply = Column(cells, "التوريد"),
            unit = Column(cells, "وحدة البيع"), source = Column(cells, "المصدر"),
            notes = Column(cells, "ملاحظات"), image = Column(cells, "الصورة");
        var rows = new List<InventoryImportRow>();
        // The required columns were found, so the header row exists.
        int first = header!.RowNumber();
        foreach (var row in sheet.RowsUsed().Where(row => row.RowNumber() > first))
        {
            // Rows whose used cells all give empty text are skipped silently rather than reported.
            if (row.CellsUsed().All(cell => CellText(cell).Length == 0)) continue;
            int number = row.RowNumber();
            string categoryText = ReadCell(category, row), departmentText = ReadCell(department, row),
                barcodeText = ReadCell(barcode, row), unitText = ReadCell(unit, row);
            int? unitsPerPack = ParseCount(ReadCell(pack, row), number);
            // An empty supply cell falls back on the carton size: 12 gives Case, while 1 or a
            // blank size gives Unknown, since a null compared with > 1 is false. Any other text
            // throws and stops the whole import.
            var mode = ReadCell(supply, row) switch
            {
                "كرتونة" or "شرنك" => SupplyMode.Case,
                "بالقطعة" or "قطعة" or "شكارة" => SupplyMode.Individual,
                "" => unitsPerPack > 1 ? SupplyMode.Case : SupplyMode.Unknown,
                _ => throw InvalidInventoryRow(number, "اكتب التوريد: كرتونة أو شرنك أو بالقطعة أو شكارة، أو سيب الخانة فاضية.")
            };
            var packaging = new SupplyPackaging(mode, ParseCount(ReadCell(pallet, row), number),
                ParseCount(ReadCell(inner, row), number), unitText.Length == 0 ? "عبوة" : unitText,
                ReadCell(source, row), ReadCell(notes, row));
            // An empty barcode becomes null, and an empty department is derived from the category
            // text.
            rows.Add(new InventoryImportRow(number, new ProductDraft(ReadCell(name, row), categoryText,
                barcodeText.Length == 0 ? null! : Money.Digits(barcodeText), 0, null!)
            {
                UnitsPerPack = unitsPerPack,
                Department = departmentText.Length == 0 ? ProductDepartments.FromLegacyCategory(categoryText) : departmentText,
                Packaging = packaging,
            }, ReadCell(image, row)));
        }
        return rows;
    }
}
