/*
 * Adds helpers to FormWindow for building data-entry dialogs. The field, password, choice, hint
 * and table helpers add labelled controls, by default to the Fields panel. AddSave wires an async
 * save plus a cancel button. While a save is running, the saving flag ignores further clicks and
 * the Closing handler blocks closing the window. Success sets DialogResult, and failure shows the
 * message in Error and keeps the dialog open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using DalleRio.Core;

namespace DalleRio;

internal sealed class BusinessForm : FormWindow
{
    private bool saving;

    /// <summary>
    /// The |= keeps a cancel already set by another Closing handler and adds one while a save is in
    /// progress.
    /// </summary>
    public BusinessForm(string title, double width = 500,
        string icon = "LedgerIcon") : base(title, width, icon) =>
        Closing += (_, e) => e.Cancel |= saving;

    public TextBox Field(string name, string value = "", int max = 120, bool numeric = false,
        Panel parent = null)
        => Input(name, value, max, numeric, parent);

    /// <summary>
    /// Setting the label's Target moves focus to the box through the label's access key, and the
    /// automation name lets screen readers announce it.
    /// </summary>
    public PasswordBox Secret(string label)
    {
        var box = new PasswordBox
        {
            MaxLength = 128, MinHeight = 42, Padding = new Thickness(10, 5, 10, 5),
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 5)
        };
        Add(new Label
        {
            Content = label, Target = box, Padding = new Thickness(0, 5, 0, 4),
            FontWeight = FontWeights.SemiBold
        });
        AutomationProperties.SetName(box, label);
        Add(box);
        return box;
    }

    public TextBlock Hint(string text) => Note(text);

    public void Add(UIElement control) => Fields.Children.Add(control);

    public Button Button(string text, Action callback, Panel panel = null)
        => Action(text, callback, panel: panel);

    public ComboBox Choice<T>(string label, IEnumerable<T> options,
        string display = null, Panel parent = null)
    {
        // The first option starts selected; with no options, nothing is selected.
        var combo = new ComboBox
        {
            ItemsSource = options, SelectedIndex = 0,
            DisplayMemberPath = display ?? "", Margin = new Thickness(0, 0, 0, 8)
        };
        AutomationProperties.SetName(combo, label);
        // Without a parent panel, the label and combo go to the form's Fields.
        var target = parent?.Children ?? Fields.Children;
        target.Add(new Label
        {
            Content = label, Target = combo, Padding = new Thickness(0, 5, 0, 4),
            FontWeight = FontWeights.SemiBold
        });
        target.Add(combo);
        return combo;
    }

    public Button AddSave(string title, Func<Task> operation)
    {
        var save = Action(title, async () =>
        {
            // Ignores a second trigger, such as a double press, while the first save is still
            // awaiting.
            if (saving) return;
            saving = true;
            // Locks the inputs so values cannot change while the operation reads or saves them.
            Actions.IsEnabled = Fields.IsEnabled = false;
            Error.Text = "";
            try
            {
                await operation();
            }
            catch (Exception ex)
            {
                Error.Text = App.Describe(ex);
                // Returning from the catch skips setting DialogResult. The finally block still
                // unlocks the form so the user can correct the input.
                return;
            }
            finally
            {
                Actions.IsEnabled = Fields.IsEnabled = true;
                saving = false;
            }
            // This runs after the finally block has cleared saving, so the Closing handler lets
            // the window close.
            DialogResult = true;
        }, primary: true);
        Action("إلغاء", Cancel, false, true);
        return save;
    }

    public void AddClose() => Action("إغلاق", Cancel, false, true);

    public static long Amount(TextBox input, bool optional = false)
    {
        // A blank optional field gives 0. A blank required field fails parsing and throws.
        if (optional && string.IsNullOrWhiteSpace(input.Text)) return 0;
        return Money.TryParse(input.Text, out var parsed)
            ? parsed
            : throw new ShopException("اكتب مبلغ صحيح بالجنيه.");
    }

    public static DataGrid Table(object rows,
        params (string Header, string Path, double Weight)[] columns)
    {
        // Rows must be enumerable; the cast throws for any other object.
        var grid = new DataGrid
        {
            ItemsSource = (IEnumerable)rows,
            MinHeight = 140,
            MaxHeight = 315,
            AutoGenerateColumns = false,
            IsReadOnly = true,
        };
        foreach (var column in columns)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = column.Header, Binding = new System.Windows.Data.Binding(column.Path),
                Width = new DataGridLength(column.Weight, DataGridLengthUnitType.Star)
            });
        return grid;
    }
}
