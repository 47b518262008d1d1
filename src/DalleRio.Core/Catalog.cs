/*
 * Converts shipment counts into the pieces that stock is sold in, and formats and parses prices
 * held as whole piastres. Input that is negative, incomplete or would overflow int fails with a
 * ShopException. Prices are parsed after Arabic-Indic and Persian digits are mapped to ASCII.
 * ProductPage pairs a list of products with whether more follow.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace DalleRio.Core;

public sealed record ProductPage(IReadOnlyList<Product> Items, bool HasMore);

public static class StockQuantity
{
    // يحوّل كمية الشحنة (بالتات/كراتين/قطع) إلى الأجزاء التي تُباع بها.
    public static int ToPieces(int pallets, int cartons, int loosePieces,
        int unitsPerPack, int? casesPerPallet)
    {
        // Because && binds tighter than ||, the per-pallet count is checked only when it has a
        // value.
        if (pallets < 0 || cartons < 0 || loosePieces < 0 || unitsPerPack < 1
            || casesPerPallet.HasValue && casesPerPallet.Value < 1)
            throw new ShopException("اكتب أعدادًا صحيحة موجبة للبالتات والكراتين والقطع.");
        if (pallets > 0 && casesPerPallet == null)
            throw new ShopException("حدّد عدد الكراتين في بالتة الشحن أولًا.");
        // Loose cartons with a pack size of one are accepted only when a per-pallet count is set.
        if (cartons > 0 && unitsPerPack == 1 && casesPerPallet == null)
            throw new ShopException("حدّد عدد وحدات البيع في الكرتونة أولًا.");

        // The multiplication is done in long so it cannot overflow, e.g. 2 pallets × 10 + 3
        // cartons = 23.
        var cartonCount = (long)pallets * (casesPerPallet ?? 0) + cartons;
        // This is the rearranged form of cartonCount × unitsPerPack + loosePieces ≤ int.MaxValue,
        // which avoids overflow; e.g. 23 × 12 + 5 = 281 passes.
        if (cartonCount > (int.MaxValue - loosePieces) / unitsPerPack)
            throw new ShopException("إجمالي كمية وحدات البيع أكبر من الحد المسموح.");
        return (int)(cartonCount * unitsPerPack + loosePieces);
    }

    // يحوّل كراتين + قطع سائبة إلى إجمالي القطع. الكرتونة الواحدة (بدون تعبئة)
    // هي القطعة نفسها، فلا معنى لكرتونة بلا رقم في عدد القطع.
    public static int ToPieces(int packs, int loosePieces, int unitsPerPack)
    {
        if (packs < 0 || loosePieces < 0 || unitsPerPack < 1)
            throw new ShopException("اكتب عدد صحيح للكراتين والقطع.");
        if (packs > 0 && unitsPerPack == 1)
            throw new ShopException("حدّد عدد القطع في الكرتونة أولًا.");

        // This uses long for the same reason, e.g. 3 packs × 24 + 5 loose = 77.
        var pieces = (long)packs * unitsPerPack + loosePieces;
        if (pieces > int.MaxValue)
            throw new ShopException("إجمالي كمية القطع أكبر من الحد المسموح.");
        return (int)pieces;
    }
}

// قاعدة القروش في كل النظام: الأعداد الصحيحة فقط.
public static class Money
{
    public const long MaxPrice = 99_999_999;

    // 1500 ← "15.00"
    public static string Format(long piastres)
    {
        // Decimal division keeps exact cents, and N2 adds thousands separators: 123456 becomes
        // "1,234.56".
        return (piastres / 100m).ToString("N2", CultureInfo.InvariantCulture);
    }

    // يقبل 1500 و1500.00 و١٥٠٠٫٥٠ وأرقام لوحة مفاتيح عربية/فارسية.
    public static bool TryParse(string input, out long piastres)
    {
        piastres = 0;
        // Digits are mapped first, then the Arabic decimal separator becomes '.', so "١٥٫٥٠"
        // parses as 15.50.
        var normalized = Digits(input.Trim()).Replace('٫', '.');
        // The number must have no sign or grouping, must not be negative, and must have at most
        // two decimal places: "15.005" gives 1500.5 piastres and is rejected.
        if (!decimal.TryParse(
                normalized,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var pounds) ||
            pounds < 0 ||
            pounds > long.MaxValue / 100m ||
            pounds * 100 != decimal.Truncate(pounds * 100))
            return false;

        piastres = (long)(pounds * 100);
        return true;
    }

    /// <summary>
    /// Each character in the Arabic-Indic and Persian digit ranges is shifted to '0'–'9' by its
    /// offset, and all other characters pass through unchanged.
    /// </summary>
    public static string Digits(string input) =>
        new(input.Select(character => character switch
        {
            >= '٠' and <= '٩' => (char)('0' + character - '٠'),
            >= '۰' and <= '۹' => (char)('0' + character - '۰'),
            _ => character,
        }).ToArray());
}
