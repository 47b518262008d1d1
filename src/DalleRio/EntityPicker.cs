/*
 * Shows a search dialog that pages through the rows of a caller-supplied find function and returns
 * the chosen row in Selected with DialogResult true. Typing, filter changes, paging and the first
 * load all go through LoadRows, which runs find on the thread pool. Each call bumps a generation
 * counter, and a result is dropped if a newer call has started or the window has closed, so only
 * the latest search fills the list. With a barcode lookup, pressing Enter tries an exact match
 * first and closes the dialog on a hit.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using DalleRio.Core;

namespace DalleRio;

internal sealed class EntityPicker<T> : FormWindow where T : class
{
    private readonly TextBox query;
    private readonly ListBox list;
    private readonly Button previous;
    private readonly Button next;
    /// <summary>
    /// Takes the query text, a zero-based page index and the filter selection.
    /// </summary>
    private readonly Func<string, int, CatalogSelection, BusinessPage<T>> find;
    private readonly CatalogFilters filters;
    private int page;
    /// <summary>
    /// Increased by every new load or barcode lookup. An awaited result whose number no longer
    /// matches is thrown away.
    /// </summary>
    private int generation;

    public T Selected { get; private set; }

    /// <summary>
    /// Adapts a find function without filters by ignoring the selection argument.
    /// </summary>
    public EntityPicker(string title,
        Func<string, int, BusinessPage<T>> find,
        string display)
        : this(title, (text, page, _) => find(text, page), display, null)
    {
    }

    public EntityPicker(string title,
        Func<string, int, CatalogSelection, BusinessPage<T>> find,
        string display, CatalogFilters filters, DataTemplate itemTemplate = null,
        Func<string, T> barcodeLookup = null)
        : base(title, 460, "SearchIcon")
    {
        this.find = find;
        this.filters = filters;

        query = Input(barcodeLookup is null ? "بحث" : "امسح الباركود أو ابحث باسم الصنف");
        if (filters is not null)
        {
            filters.Margin = new Thickness(0, 2, 0, 8);
            Fields.Children.Add(filters);
            filters.FilterChanged += async (_, _) =>
            {
                // A filter change starts again from the first page.
                page = 0;
                await LoadRows();
            };
        }
        Action("اختيار", Select, primary: true);
        Action("إلغاء", Cancel, false, true);

        list = new ListBox
        {
            MinHeight = 170,
            MaxHeight = 285,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // A custom item template replaces the display member path.
        if (itemTemplate is null) list.DisplayMemberPath = display;
        else list.ItemTemplate = itemTemplate;
        AutomationProperties.SetName(list, title);
        list.MouseDoubleClick += (_, _) => Select();
        // Enter in the list picks the highlighted row, the same as a double-click.
        list.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            Select();
        };
        Fields.Children.Add(list);

        var pager = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
        previous = new Button { Content = "السابق", IsEnabled = false, Margin = new Thickness(0, 0, 6, 0) };
        next = new Button { Content = "التالي", IsEnabled = false };
        previous.Click += async (_, _) =>
        {
            // Guards against a click that arrives before the button is disabled on the first page.
            if (page <= 0) return;
            page--;
            await LoadRows();
        };
        next.Click += async (_, _) =>
        {
            // This button is enabled only when the last result reported more rows.
            page++;
            await LoadRows();
        };
        pager.Children.Add(previous);
        pager.Children.Add(next);
        Fields.Children.Add(pager);
        query.TextChanged += async (_, _) =>
        {
            page = 0;
            // With debounce, each keystroke waits 140 ms. When three keys come within that time,
            // only the last call still matches generation and queries.
            await LoadRows(debounce: true);
        };
        if (barcodeLookup is not null)
            query.PreviewKeyDown += async (_, e) =>
            {
                if (e.Key != Key.Return) return;
                e.Handled = true;
                // The text is read before any await, so the lookup uses exactly what was typed
                // when Enter was pressed.
                var typed = query.Text;
                generation++;  // Cancel any text search already in flight.
                list.ItemsSource = null;
                query.IsEnabled = false;
                try
                {
                    var exact = await Task.Run(() => barcodeLookup(typed));
                    // Stops if the window closed during the lookup, since setting DialogResult
                    // requires a shown window.
                    if (!IsLoaded) return;
                    if (exact is not null)
                    {
                        Selected = exact;
                        DialogResult = true;
                        return;
                    }
                    // With no exact match, falls back to a text search on the same query and asks
                    // the user to confirm a row.
                    await LoadRows();
                    if (list.Items.Count > 0)
                    {
                        Error.Text = "راجع صورة الصنف واختاره من النتائج.";
                        list.Focus();
                    }
                }
                catch (Exception ex) { Error.Text = App.Describe(ex); }
                finally { query.IsEnabled = true; }
            };
        Loaded += async (_, _) =>
        {
            query.Focus();
            await LoadRows();
        };
    }

    private async Task LoadRows(bool debounce = false)
    {
        // Records this call's number before any await, so the checks below can tell whether a
        // newer call has started.
        var current = ++generation;
        var text = query.Text;
        var index = page;
        // Without filters, the default selection is passed.
        var selection = filters?.Selection ?? default;
        // Paging and the old rows are cleared until this result arrives, so a stale page cannot be
        // clicked.
        previous.IsEnabled = next.IsEnabled = false;
        list.ItemsSource = null;
        if (debounce) await Task.Delay(140);
        if (current != generation || !IsLoaded) return;
        try
        {
            var result = await Task.Run(() => find(text, index, selection));
            if (current != generation || !IsLoaded) return;
            list.ItemsSource = result.Rows;
            // Selecting the first row lets Enter or the choose button work right away.
            list.SelectedIndex = 0;
            previous.IsEnabled = index > 0;
            next.IsEnabled = result.More;
            Error.Text = result.Rows.Count == 0 ? "مفيش نتائج مطابقة." : "";
        }
        catch (Exception ex)
        {
            // Errors from a superseded search are ignored so they cannot overwrite the newer
            // state.
            if (current != generation)
                return;
            Error.Text = App.Describe(ex);
        }
    }

    private void Select()
    {
        // Does nothing when no row is selected.
        if (list.SelectedItem is not T value) return;
        Selected = value;
        DialogResult = true;
    }
}
