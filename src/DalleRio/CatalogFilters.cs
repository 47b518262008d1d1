using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DalleRio.Core;

namespace DalleRio;

/// <summary>A department and a category to filter products by; null means all.</summary>
public readonly record struct CatalogSelection(string? Department, string? Category);

/// <summary>One picker entry. In the product window a null value is the "new category" entry.</summary>
public sealed record CatalogChoice(string Label, string? Value);

/// <summary>
/// Department then category pickers, each starting with an "all" entry; the categories follow the
/// chosen department.
/// </summary>
public sealed class CatalogFilters : StackPanel
{
    private readonly ComboBox department = CreatePicker("القسم");
    private readonly ComboBox category = CreatePicker("الفئة");
    private IReadOnlyList<ProductClassification> classifications = [];
    private bool binding;

    public CatalogFilters()
    {
        Orientation = Orientation.Horizontal;
        department.Margin = new Thickness(0, 0, 6, 0);
        Children.Add(department);
        Children.Add(category);
        department.SelectionChanged += (_, _) =>
        {
            if (binding) return;
            binding = true;
            FillCategories(null);
            binding = false;
            FilterChanged?.Invoke(this, EventArgs.Empty);
        };
        category.SelectionChanged += (_, _) =>
        {
            if (!binding) FilterChanged?.Invoke(this, EventArgs.Empty);
        };
        Bind([]);
    }

    /// <summary>Raised when the user picks another department or category.</summary>
    public event EventHandler? FilterChanged;

    public CatalogSelection Selection => new((department.SelectedItem as CatalogChoice)?.Value,
        (category.SelectedItem as CatalogChoice)?.Value);

    /// <summary>Fills both pickers, keeping the current choices where they still exist.</summary>
    public void Bind(IReadOnlyList<ProductClassification> items)
    {
        var current = Selection;
        binding = true;
        classifications = items;
        Fill(department, "كل الأقسام", items.Select(item => item.Department), DepartmentLabel, current.Department);
        FillCategories(current.Category);
        binding = false;
    }

    public static ComboBox CreatePicker(string label)
    {
        var picker = new ComboBox { DisplayMemberPath = nameof(CatalogChoice.Label), MinWidth = 150, MinHeight = 32 };
        AutomationProperties.SetName(picker, label);
        return picker;
    }

    public static string DepartmentLabel(string department) => department.Length == 0 ? "بدون قسم" : department;

    private void FillCategories(string? keep)
    {
        var chosen = Selection.Department;
        Fill(category, "كل الفئات", classifications
            .Where(item => chosen is null || item.Department == chosen).Select(item => item.Category), name => name, keep);
    }

    private static void Fill(ComboBox picker, string all, IEnumerable<string> values, Func<string, string> label, string? keep) =>
        Show(picker, [new(all, null), .. values.Distinct().Order().Select(value => new CatalogChoice(label(value), value))], keep);

    /// <summary>Shows these choices, selecting the one whose value is <paramref name="keep"/>, else the first.</summary>
    internal static void Show(ComboBox picker, CatalogChoice[] choices, string? keep)
    {
        picker.ItemsSource = choices;
        picker.SelectedItem = choices.FirstOrDefault(choice => choice.Value == keep) ?? choices[0];
    }
}
