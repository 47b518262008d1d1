/*
 * Holds the catalogue records and rules for how a shop product is packed on receipt and grouped
 * into a department and category. `SupplyPackaging.Validate` checks a packaging spec against the
 * product's units per pack, using `IsComplete` for the case-mode rule. `ProductDepartments` maps
 * free-text legacy categories onto the preset department keys. `Product` defaults to an unknown
 * packaging mode and derives units per pallet from that packaging. Validation failures surface as
 * `ShopException` with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalleRio.Core;

/// <summary>Separation between receipt packaging and what the shop sells.</summary>
public sealed record SupplyPackaging(
    SupplyMode Mode,
    int? CasesPerPallet = null,
    int? CaseInnerUnits = null,
    string SellingUnit = "عبوة",
    string Source = "",
    string Notes = "")
{
    /// <summary>
    /// Individual supply is always complete. Case supply needs more than one sellable unit, from
    /// either argument: unitsPerPack 1 with CaseInnerUnits 12 gives true, while 1 with null or 1
    /// gives false. Unknown and undefined modes give false.
    /// </summary>
    public bool IsComplete(int unitsPerPack) => Mode switch
    {
        SupplyMode.Individual => true,
        SupplyMode.Case => unitsPerPack > 1 || CaseInnerUnits is > 1,
        _ => false,
    };

    /// <summary>
    /// Runs four groups of checks in order and throws `ShopException` at the first group that
    /// fails. It returns nothing on success.
    /// </summary>
    public void Validate(int unitsPerPack)
    {
        // Null optional counts pass here, because `is < 1` is false for null. Only values actually
        // supplied must be at least 1.
        if (!Enum.IsDefined(typeof(SupplyMode), Mode) || unitsPerPack < 1 ||
            CasesPerPallet is < 1 || CaseInnerUnits is < 1 ||
            string.IsNullOrWhiteSpace(SellingUnit) || SellingUnit.Length > 60 ||
            Source.Length > 2000 || Notes.Length > 2000)
            throw new ShopException("راجع وحدة البيع ومواصفة الكرتونة وبالتة الشحن.");
        // Individual supply must sell single units: pack size exactly 1, no pallet count, and an
        // inner count that is null or 1.
        if (Mode == SupplyMode.Individual && (unitsPerPack != 1 || CasesPerPallet is not null ||
                                              CaseInnerUnits is > 1))
            throw new ShopException("التوريد بالقطعة أو الشكارة لا يحتاج كرتونة أو بالتة شحن.");
        // `&&` binds tighter than `||`, so each mode keeps its own condition. Unknown mode still
        // allows an inner count but not a pallet count or a pack size above 1.
        if (Mode == SupplyMode.Case && !IsComplete(unitsPerPack) ||
            Mode == SupplyMode.Unknown && (unitsPerPack != 1 || CasesPerPallet is not null))
            throw new ShopException("حدّد عدد وحدات البيع في الكرتونة/الشرنك، أو اختر توريد بالقطعة أو الشكارة.");
        // The products are computed in long so they cannot wrap. For example, 50,000 units ×
        // 50,000 cases is 2,500,000,000, which exceeds int.MaxValue and throws. The second product
        // uses CaseInnerUnits when it is set and otherwise unitsPerPack.
        if ((long)unitsPerPack * (CasesPerPallet ?? 1) > int.MaxValue ||
            (long)(CaseInnerUnits ?? unitsPerPack) * (CasesPerPallet ?? 1) > int.MaxValue)
            throw new ShopException("عدد الوحدات في بالتة الشحن أكبر من الحد المسموح.");
    }
}

public sealed record ProductClassification(string Department, string Category);

public static class ProductDepartments
{
    /// <summary>
    /// Exact ordinal matches from older category names to department names. Every value here is
    /// also a key of `Presets`.
    /// </summary>
    private static readonly Dictionary<string, string> LegacyAliases = new(StringComparer.Ordinal)
    {
        ["بقالة"] = "بقالة", ["البقالة"] = "بقالة", ["مواد غذائية"] = "بقالة", ["أغذية"] = "بقالة",
        ["ألبان"] = "بقالة", ["أجبان"] = "بقالة", ["زيت"] = "بقالة", ["زيوت"] = "بقالة", ["سناكس"] = "بقالة",
        ["سناك"] = "بقالة", ["حلويات"] = "بقالة", ["أرز"] = "بقالة", ["مكرونة"] = "بقالة",
        ["كهرباء"] = "كهرباء وإضاءة", ["الكهرباء"] = "كهرباء وإضاءة", ["كهربا"] = "كهرباء وإضاءة",
        ["أدوات كهربائية"] = "كهرباء وإضاءة", ["مستلزمات كهربائية"] = "كهرباء وإضاءة",
        ["إضاءة"] = "كهرباء وإضاءة", ["لمبات"] = "كهرباء وإضاءة", ["أسلاك"] = "كهرباء وإضاءة",
        ["مشروب"] = "مشروبات", ["مياه معدنية"] = "مشروبات", ["عصير"] = "مشروبات", ["كانز"] = "مشروبات",
        ["مكتبة"] = "قرطاسية", ["أدوات مدرسية"] = "قرطاسية", ["ملابس"] = "ملابس وإكسسوارات",
        ["إلكترونيات"] = "إلكترونيات وموبايلات", ["موبايلات"] = "إلكترونيات وموبايلات",
    };

    /// <summary>
    /// Tries an alias first, then an exact department key, then any preset whose category list
    /// contains the text. Returns "" when nothing matches.
    /// </summary>
    internal static string FromLegacyCategory(string category)
    {
        // Trimming lets surrounding spaces still match the ordinal keys.
        string value = category.Trim();
        if (LegacyAliases.TryGetValue(value, out string? department)) return department;
        if (Presets.ContainsKey(value)) return value;
        foreach (var preset in Presets)
            if (preset.Value.Contains(value, StringComparer.Ordinal)) return preset.Key;
        return "";
    }

    /// <summary>
    /// Maps each department to its allowed categories. Keys compare ordinally, so spelling must
    /// match exactly.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> Presets { get; } =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["بقالة"] = ["ألبان وأجبان", "زيوت وسمن", "أرز ومكرونة", "سكر ودقيق", "بقوليات", "معلبات", "توابل وصلصات", "مخبوزات", "سناكس وحلويات", "مجمدات"],
            ["مشروبات"] = ["مياه", "مشروبات غازية", "عصائر", "شاي وقهوة", "مشروبات ساخنة"],
            ["كهرباء وإضاءة"] = ["لمبات وكشافات", "مفاتيح وبرايز", "أسلاك وكابلات", "قواطع ولوحات", "مشتركات ووصلات", "بطاريات", "أدوات تركيب كهرباء"],
            ["أدوات منزلية"] = ["أدوات مطبخ", "أواني طبخ", "أدوات سفرة", "حفظ وتخزين", "أدوات حمام", "ديكور ومفروشات"],
            ["منظفات"] = ["غسيل الملابس", "غسيل الأطباق", "تنظيف الأسطح", "مطهرات", "ورقيات", "أدوات تنظيف"],
            ["عناية شخصية"] = ["عناية بالشعر", "عناية بالبشرة", "عناية بالفم", "صابون واستحمام", "حلاقة", "عطور ومزيلات عرق"],
            ["مستلزمات أطفال"] = ["حفاضات", "مناديل أطفال", "رضّاعات", "ألعاب أطفال", "عناية بالأطفال"],
            ["سباكة"] = ["مواسير ووصلات", "محابس وصنابير", "خراطيم", "صرف", "جوانات وعوازل"],
            ["عدد وأدوات"] = ["عدد يدوية", "عدد كهربائية", "مسامير وتثبيت", "معدات سلامة", "قياس", "دهانات ولواصق"],
            ["إلكترونيات وموبايلات"] = ["شواحن", "كابلات موبايل", "سماعات", "جرابات وحماية", "ملحقات كمبيوتر", "أجهزة إلكترونية"],
            ["أجهزة منزلية"] = ["أجهزة مطبخ", "تدفئة وتهوية", "أجهزة تنظيف", "قطع غيار أجهزة"],
            ["قرطاسية"] = ["أقلام", "دفاتر", "أدوات رسم", "ملفات ومجلدات", "ورق وطباعة", "حقائب مدرسية"],
            ["ملابس وإكسسوارات"] = ["ملابس رجالي", "ملابس حريمي", "ملابس أطفال", "أحذية", "إكسسوارات"],
            ["مستلزمات سيارات"] = ["زيوت وسوائل سيارات", "إكسسوارات سيارات", "تنظيف السيارات", "قطع غيار سيارات"],
            ["مستلزمات حيوانات"] = ["أغذية حيوانات", "عناية بالحيوانات", "ألعاب وإكسسوارات حيوانات"],
            ["أخرى"] = ["أصناف متنوعة"],
        };
}

/// <summary>
/// Carries the message that the validation rules above show to the user.
/// </summary>
public sealed class ShopException : Exception
{
    public ShopException(string message) : base(message) { }
}

public sealed record Product(long Id, string Name, string Category, string Barcode, long Price,
    int Stock, bool HasImage)
{
    public int UnitsPerPack { get; init; } = 1;
    public string Department { get; init; } = "";
    public SupplyPackaging Packaging { get; init; } =
        new(SupplyMode.Unknown, null, null, "عبوة", "", "");
    /// <summary>
    /// Null when no pallet count is set; otherwise UnitsPerPack × CasesPerPallet, for example 12 ×
    /// 40 = 480. `checked` throws OverflowException instead of wrapping if an unvalidated product
    /// overflows.
    /// </summary>
    public int? UnitsPerPallet => Packaging.CasesPerPallet is { } pallets ? checked(UnitsPerPack * pallets) : null;
}
