/*
 * Four modal cashier dialogs built on FormWindow: taking payment for a sale, adding or editing a
 * product, correcting a product's stock, and picking a held sale. Each constructor fills the base
 * window's Fields panel with controls and registers its buttons through Action. Every confirm
 * handler reports problems in Error and returns, and sets DialogResult to true only after its
 * checks pass. The caller then reads the result from properties (Payment, Quantity and Reason,
 * Selected and Remove). ProductWindow instead hands its ProductDraft to the awaited saveProduct
 * callback and closes only if that call completes without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Xps.Packaging;
using DalleRio.Core;

namespace DalleRio;

/// <summary>
/// Takes cash or card for a fixed total. Card records exactly the total, while cash records the
/// amount handed over and optionally part of the change that the customer leaves behind.
/// </summary>
internal sealed class PaymentWindow : FormWindow
{
    private readonly RadioButton card;
    private readonly CheckBox keepChange;
    private readonly TextBox tender, retained;
    private readonly TextBlock feedback;
    private readonly long total;

    /// <summary>
    /// Stays null until Confirm succeeds, so a cancelled dialog leaves it null.
    /// </summary>
    public Payment? Payment { get; private set; }

    /// <summary>
    /// Input is given these panels as holders, so Update can collapse a label and its box together
    /// by toggling one panel's Visibility.
    /// </summary>
    private readonly StackPanel tenderFields = new(), retainedFields = new();

    public PaymentWindow(long total, string? employeeName = null) : base("إتمام الدفع", 460, "CardIcon")
    {
        this.total = total;
        if (employeeName != null)
            Note("المستخدم · " + employeeName);

        var totalPanel = new DockPanel();
        var totalLabel = new TextBlock
        {
            Text = "الإجمالي المستحق",
            Foreground = Palette("BrandHover"),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        DockPanel.SetDock(totalLabel, Dock.Left);
        totalPanel.Children.Add(totalLabel);
        totalPanel.Children.Add(new TextBlock
        {
            Text = Money.Format(total) + " ج.م.",
            FontWeight = FontWeights.Bold,
            FontSize = 29,
            TextAlignment = TextAlignment.Right
        });
        Fields.Children.Add(new Border
        {
            Background = Palette("BrandPale"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 9, 14, 10),
            Margin = new Thickness(0, 0, 0, 10),
            Child = totalPanel
        });

        var cash = Choice("كاش", "CashIcon", true);
        card = Choice("فيزا", "CardIcon", false);
        Fields.Children.Add(new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 2,
            Rows = 1,
            Children = 
            {
                cash,
                card
            }
        });
        // The box is prefilled with the total, so an exact cash payment can be confirmed without
        // typing.
        tender = Input("المبلغ المستلم", EditableMoney(total), maximum: 22, @decimal: true, holder: tenderFields);
        Fields.Children.Add(tenderFields);
        keepChange = new CheckBox { Content = "العميل ساب باقي", Margin = new Thickness(0, 5, 0, 5) };
        Fields.Children.Add(keepChange);
        retained = Input("المبلغ اللي سابه العميل", "", maximum: 22, @decimal: true, holder: retainedFields);
        Fields.Children.Add(retainedFields);
        feedback = new TextBlock
        {
            Foreground = Palette("Brand"),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        Fields.Children.Add(new Border
        {
            Background = Palette("AccentPanel"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(11, 7, 11, 7),
            Margin = new Thickness(0, 6, 0, 0),
            Child = feedback
        });

        Action("تأكيد البيع", Confirm, true);
        Action("رجوع", Cancel, dismiss: true);
        // A new tender amount changes the change figure, so any retained amount typed against the
        // old figure is dropped through ResetRetained.
        tender.TextChanged += (_, _) =>
        {
            ResetRetained();
        };
        cash.Checked += (_, _) =>
        {
            Update();
        };
        // Switching to card also clears the keep-change box, so no stale retained amount survives
        // when switching back to cash.
        card.Checked += (_, _) =>
        {
            ResetRetained();
        };
        // Prefills the retained box with the whole change and selects it for editing. For example,
        // total 100 and tender 150 put 50 in the box.
        keepChange.Checked += (_, _) =>
        {
            if (Money.TryParse(tender.Text, out var amount) && amount > total)
                retained.Text = EditableMoney(amount - total);
            Update();
            retained.Focus();
            retained.SelectAll();
        };
        keepChange.Unchecked += (_, _) =>
        {
            Update();
        };
        retained.TextChanged += (_, _) =>
        {
            Update();
        };
        Loaded += (_, _) =>
        {
            tender.Focus();
            tender.SelectAll();
        };
        // Runs once before display, so visibility and feedback match the prefilled tender from the
        // start.
        Update();
    }

    /// <summary>
    /// All choices share the group name "Tender", so checking one unchecks the other. The
    /// automation name is set because the content is an icon-and-text panel rather than plain text.
    /// </summary>
    private static RadioButton Choice(string label, string icon, bool selected)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        content.Children.Add(AppIcon.Named(icon, size: 20));
        content.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        var choice = new RadioButton
        {
            Content = content,
            IsChecked = selected,
            GroupName = "Tender",
            Margin = new Thickness(0, 0, 5, 4),
            Style = (Style)Application.Current.FindResource("PaymentChoice")
        };
        AutomationProperties.SetName(choice, label);
        return choice;
    }

    /// <summary>
    /// Recomputes visibility and the live feedback line from the current inputs. The keep-change
    /// option appears only for cash when the tender is strictly above the total. With total 100,
    /// tender 150 and 20 retained, the feedback shows 30 to return. With 60 retained it shows the
    /// range message instead, because 60 exceeds the change of 50.
    /// </summary>
    private void Update()
    {
        var fieldsVisible = card.IsChecked != true;
        var hasTender = Money.TryParse(tender.Text, out var gave) && gave >= total;
        tenderFields.Visibility = fieldsVisible ? Visibility.Visible : Visibility.Collapsed;
        keepChange.Visibility = fieldsVisible && hasTender && gave > total ? Visibility.Visible : Visibility.Collapsed;
        retainedFields.Visibility = keepChange.Visibility == Visibility.Visible && keepChange.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        // Any edit clears the last Confirm error, so it does not stay next to corrected input.
        Error.Text = "";
        feedback.Text = !fieldsVisible
            ? "أكّد هنا بعد نجاح العملية على جهاز البنك."
            : !hasTender
                ? "أدخل المبلغ المستلم لحساب الباقي."
                : TryReadRetained(gave - total, out var kept)
                    ? "الباقي اللي هيترد  " + Money.Format(gave - total - kept) + " ج.م."
                    : "اكتب مبلغًا أكبر من صفر وفي حدود الباقي.";
    }

    private void ResetRetained()
    {
        // A visible choice would otherwise become invisible while still being valid.
        keepChange.IsChecked = false;
        Update();
    }

    /// <summary>
    /// Returns true with amount 0 whenever keep-change is unchecked. Otherwise the typed amount
    /// must satisfy 0 &lt; amount &lt;= change. &amp;&amp; binds tighter than ||, so the parse and
    /// range checks apply only in the checked case.
    /// </summary>
    private bool TryReadRetained(long change, out long amount)
    {
        amount = 0;
        return keepChange.IsChecked != true ||
            Money.TryParse(retained.Text, out amount) && amount > 0 && amount <= change;
    }

    /// <summary>
    /// Card ignores the tender fields entirely. Cash needs a parsable tender of at least the total
    /// and a valid retained amount. Each failure focuses the field to fix and leaves the dialog
    /// open.
    /// </summary>
    private void Confirm()
    {
        if (card.IsChecked == true)
        {
            Payment = new Payment(PaymentMethod.Card, total);
        }
        else if (Money.TryParse(tender.Text, out var gave) && gave >= total)
        {
            if (!TryReadRetained(gave - total, out var retainedChange))
            {
                Error.Text = "المبلغ اللي سابه العميل لازم يكون أكبر من صفر وفي حدود الباقي.";
                retained.Focus();
                return;
            }
            // The recorded amount is what was handed over, not the total. The change returned is
            // gave − total − RetainedChange.
            Payment = new Payment(PaymentMethod.Cash, gave) { RetainedChange = retainedChange };
        }
        else
        {
            Error.Text = "المبلغ المستلم لازم يكون مساوي للإجمالي أو أكبر.";
            tender.Focus();
            return;
        }
        DialogResult = true;
    }
}

/// <summary>
/// Edits a new or existing product and validates its supply packaging. It then awaits the caller's
/// save callback with the draft and any opening stock, and closes only after that call succeeds.
/// </summary>
internal sealed class ProductWindow : FormWindow
{
    /// <summary>
    /// Thumbnail bytes for the product. Null means no image. LoadImage replaces it and the remove
    /// button clears it.
    /// </summary>
    private byte[]? image;
    private readonly Image preview;
    private readonly Button browse, remove, save;
    private readonly TextBox name, customCategory, barcode, price, packSize, palletSize, innerSize, sellingUnit;
    private readonly ComboBox department, category, supplyMode;
    /// <summary>
    /// The packaging and pack size at open time, kept so Save can tell whether the cashier changed
    /// them. A new product starts with SupplyMode.Unknown and 1.
    /// </summary>
    private readonly SupplyPackaging originalPacking;
    private readonly int originalUnitsPerPack;
    /// <summary>
    /// Created only for a new product, so existing products cannot receive an opening balance here.
    /// </summary>
    private readonly StockQuantityFields? opening;
    private readonly Func<ProductDraft, int, Task> saveProduct;
    /// <summary>
    /// Blocks a second Save while the first one is still awaiting saveProduct.
    /// </summary>
    private bool submitting;

    public ProductWindow(Product? product, byte[]? image, IReadOnlyList<ProductClassification> classifications,
        CatalogSelection selection, Func<ProductDraft, int, Task> saveProduct)
        : base(product is null ? "إضافة صنف" : "تعديل الصنف", 560, "BoxIcon")
    {
        this.image = image;
        this.saveProduct = saveProduct;
        originalPacking = product?.Packaging ?? new SupplyPackaging(SupplyMode.Unknown);
        originalUnitsPerPack = product?.UnitsPerPack ?? 1;
        name = Input("اسم الصنف", product?.Name ?? "");
        department = ClassificationField("القسم", Fields);
        // Departments are the preset keys plus any department already used in the catalog, with
        // duplicates removed. The product's own department is preferred, then the current catalog
        // selection.
        CatalogFilters.Show(department, [.. ProductDepartments.Presets.Keys
            .Concat(classifications.Select(item => item.Department)).Distinct()
            .Select(value => new CatalogChoice(CatalogFilters.DepartmentLabel(value), value))], product?.Department ?? selection.Department);
        category = ClassificationField("الفئة", Fields);
        var customFields = new StackPanel();
        customCategory = Input("اسم الفئة الجديدة", "", 60, holder: customFields);
        Fields.Children.Add(customFields);
        // The categories follow the department: its presets and the categories already in use,
        // then the "new category" entry whose name comes from the box below.
        void FillCategories(string? keep)
        {
            var chosen = (department.SelectedItem as CatalogChoice)?.Value ?? "";
            CatalogFilters.Show(category, [.. (ProductDepartments.Presets.TryGetValue(chosen, out var presets) ? presets : [])
                .Concat(classifications.Where(item => item.Department == chosen).Select(item => item.Category))
                .Distinct().Select(value => new CatalogChoice(value, value)), new("فئة جديدة…", null)], keep);
        }
        FillCategories(product?.Category ?? selection.Category);
        // Refilling on each department change passes the current category value as the one to
        // keep.
        department.SelectionChanged += (_, _) => FillCategories((category.SelectedItem as CatalogChoice)?.Value);
        // The custom-name box is shown only while the "new category" entry, whose Value is null,
        // is selected.
        void ShowCustom() => customFields.Visibility = category.SelectedItem is CatalogChoice { Value: null }
            ? Visibility.Visible : Visibility.Collapsed;
        category.SelectionChanged += (_, _) => ShowCustom();
        ShowCustom();
        barcode = Input("الباركود · اختياري", product?.Barcode ?? "", 80);
        // Barcodes are digit and Latin strings, so the box runs left to right inside the
        // right-to-left window.
        barcode.FlowDirection = FlowDirection.LeftToRight;
        price = Input("سعر بيع الوحدة بالجنيه", product is null ? "" : EditableMoney(product.Price), 12, @decimal: true);
        // The index is the SupplyMode: 0 is the "choose" placeholder, 1 by the piece, 2 by the case.
        supplyMode = ClassificationField("توريد المورد", Fields);
        supplyMode.ItemsSource = new CatalogChoice[]
        {
            new("اختار نوع التوريد", null), new("بالقطعة / الشكارة", "1"), new("كرتونة / شرنك", "2")
        };
        supplyMode.SelectedIndex = (int)originalPacking.Mode;
        var packFields = new StackPanel();
        // A pack size of 1 shows as an empty box rather than "1".
        packSize = Input("عدد وحدات البيع في الكرتونة", originalUnitsPerPack > 1 ? originalUnitsPerPack.ToString(CultureInfo.InvariantCulture) : "",
            9, @decimal: true, holder: packFields);
        palletSize = Input("عدد الكراتين في بالتة الشحن · اختياري",
            originalPacking.CasesPerPallet?.ToString(CultureInfo.InvariantCulture) ?? "", 9, @decimal: true, holder: packFields);
        innerSize = Input("الوحدات الداخلية في الكرتونة · اختياري",
            originalPacking.CaseInnerUnits?.ToString(CultureInfo.InvariantCulture) ?? "", 9, @decimal: true, holder: packFields);
        Fields.Children.Add(packFields);
        // Pack, pallet and inner-unit boxes matter only for index 2, the case mode.
        void ShowPacking() => packFields.Visibility = supplyMode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        supplyMode.SelectionChanged += (_, _) => ShowPacking();
        ShowPacking();
        sellingUnit = Input("وحدة البيع", originalPacking.SellingUnit, 60);
        preview = new Image { Height = 96, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 4) };
        Fields.Children.Add(preview);
        var imageActions = new WrapPanel();
        Fields.Children.Add(imageActions);
        // LoadImage keeps the event-handler signature, so the button passes placeholder arguments.
        browse = Action("اختيار صورة", () => LoadImage(null, new RoutedEventArgs()), panel: imageActions);
        remove = Action("حذف الصورة", () =>
        {
            this.image = null;
            SetImage();
        }, panel: imageActions);
        if (product is null)
        {
            Note("الرصيد الافتتاحي · اختياري");
            opening = QuantityFields(1, 0, null, null, "عبوة");
        }
        save = Action("حفظ الصنف", Save, true);
        Action("إلغاء", Cancel, dismiss: true);
        SetImage();
        Loaded += delegate { name.Focus(); };
    }

    private static ComboBox ClassificationField(string label, Panel fields)
    {
        var picker = CatalogFilters.CreatePicker(label);
        picker.Margin = new Thickness(0, 0, 0, 5);
        fields.Children.Add(new Label
        {
            Content = label,
            Target = picker,
            Padding = new Thickness(0, 5, 0, 4),
            FontWeight = FontWeights.SemiBold
        });
        fields.Children.Add(picker);
        return picker;
    }

    /// <summary>
    /// Builds the thumbnail on a worker thread and disables the image and save buttons until it
    /// finishes. If it fails, the previous image is kept and the failure's message is shown. Remove
    /// is re-enabled only when an image exists.
    /// </summary>
    private async void LoadImage(object? sender, RoutedEventArgs e)
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "صور (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            CheckFileExists = true
        };
        if (picker.ShowDialog(this) != true)
            return;
        Error.Text = "";
        browse.IsEnabled = remove.IsEnabled = save.IsEnabled = false;
        try
        {
            image = await Task.Run(() => ProductImages.Thumbnail(picker.FileName));
            SetImage();
        }
        catch (Exception failure)
        {
            Error.Text = App.Describe(failure);
        }
        finally
        {
            browse.IsEnabled = save.IsEnabled = true;
            remove.IsEnabled = image != null;
        }
    }

    /// <summary>
    /// Keeps the preview and the remove button in step with image. The preview collapses whenever
    /// decoding yields no picture, including when image is null.
    /// </summary>
    private void SetImage()
    {
        preview.Source = ProductImages.Decode(image);
        preview.Visibility = preview.Source == null ? Visibility.Collapsed : Visibility.Visible;
        remove.IsEnabled = image != null;
    }

    /// <summary>
    /// The checks run in order: name, category and price up to Money.MaxPrice, then a chosen supply
    /// mode, then case figures for case mode only. By-the-piece keeps unitsPerPack at 1 and clears
    /// the pallet and inner counts. For example, switching a 12-per-case product to by-the-piece
    /// gives 1 ≠ 12, so the source is rewritten.
    /// </summary>
    private async void Save()
    {
        if (submitting)
            return;
        // A preset entry supplies its own value, the "new category" entry supplies the typed name,
        // and no selection gives "", which fails the check below.
        var categoryName = category.SelectedItem is CatalogChoice picked ? picked.Value ?? customCategory.Text : "";
        if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(categoryName) || !Money.TryParse(price.Text, out var cost) || cost > Money.MaxPrice)
        {
            Error.Text = "اكتب اسم الصنف والفئة وسعر بيع صحيح.";
            return;
        }
        if (supplyMode.SelectedIndex <= 0)
        {
            Error.Text = "حدّد توريد المورد: كرتونة/شرنك، أو بالقطعة/الشكارة.";
            return;
        }
        var unitsPerPack = 1;
        int? casesPerPallet = null;
        int? innerUnits = null;
        if (supplyMode.SelectedIndex == 2 &&
            (!TryPackSize(out unitsPerPack) ||
             !TryOptionalCount(palletSize.Text, out casesPerPallet) ||
             !TryOptionalCount(innerSize.Text, out innerUnits)))
        {
            Error.Text = "اكتب عدد وحدات الكرتونة، وسيب عدد بالتة الشحن فاضي لو غير معروف.";
            return;
        }
        // with copies every other field of the original packaging, so values this form does not
        // edit are carried over.
        var packaging = originalPacking with
        {
            Mode = (SupplyMode)supplyMode.SelectedIndex,
            CasesPerPallet = casesPerPallet,
            CaseInnerUnits = innerUnits,
            SellingUnit = sellingUnit.Text.Trim()
        };
        // A manually changed basic pack no longer matches an imported invoice
        // line. A later receipt must not silently reuse that old source claim.
        if (packaging != originalPacking || unitsPerPack != originalUnitsPerPack)
            packaging = packaging with
            {
                Source = "إدخال يدوي — راجع مواصفة المورد",
                Notes = ""
            };
        ProductDraft draft;
        try
        {
            // Validate reports packaging that does not fit the pack size by throwing
            // ShopException. Its message is shown and the sheet stays open.
            packaging.Validate(unitsPerPack);
        }
        catch (ShopException problem)
        {
            Error.Text = problem.Message;
            return;
        }
        draft = new(name.Text, categoryName, barcode.Text, cost, image)
        {
            UnitsPerPack = unitsPerPack,
            Packaging = packaging,
            Department = (department.SelectedItem as CatalogChoice)?.Value ?? ""
        };

        submitting = true;
        // Locking the whole form prevents edits or a second click during the await. finally
        // unlocks it on both success and failure.
        Actions.IsEnabled = Fields.IsEnabled = false;
        Error.Text = "";
        try
        {
            // The opening quantity is read inside the try, so a failure from Read is also shown in
            // Error instead of escaping.
            await saveProduct(draft, opening?.Read() ?? 0);
        }
        catch (Exception problem)
        {
            // Keep this sheet open with the failure's message.
            Error.Text = App.Describe(problem);
            return;
        }
        finally
        {
            Actions.IsEnabled = Fields.IsEnabled = true;
            submitting = false;
        }
        DialogResult = true;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators after Money.Digits. Zero is also
    /// refused, so a case mode always has at least one unit per pack.
    /// </summary>
    private bool TryPackSize(out int size) =>
        int.TryParse(Money.Digits(packSize.Text.Trim()), NumberStyles.None, CultureInfo.InvariantCulture, out size) && size > 0;

    /// <summary>
    /// A blank box is valid and yields null, meaning unknown. Otherwise only a whole number of at
    /// least 1 is accepted.
    /// </summary>
    private static bool TryOptionalCount(string? text, out int? count)
    {
        count = null;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        if (!int.TryParse(Money.Digits(text!.Trim()), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed < 1)
            return false;
        count = parsed;
        return true;
    }
}

/// <summary>
/// Records a signed stock correction with a required reason. The caller reads Quantity and Reason
/// once DialogResult is true.
/// </summary>
internal sealed class AdjustmentWindow : FormWindow
{
    private readonly StockQuantityFields quantity;
    /// <summary>
    /// Index 0 adds to the stock and index 1 subtracts. Save relies on this order for the sign.
    /// </summary>
    private readonly ComboBox direction = new()
    {
        ItemsSource = new[] { "زيادة الرصيد", "خصم من الرصيد" },
        SelectedIndex = 0,
        Margin = new Thickness(0, 0, 0, 6)
    };
    private readonly TextBox reason;

    public int Quantity { get; private set; }
    public string Reason => reason.Text.Trim();

    public AdjustmentWindow(Product product) : base("تسوية الرصيد", 460, "BoxIcon")
    {
        Note($"{product.Name} · الرصيد الحالي {product.Stock} قطعة");
        AutomationProperties.SetName(direction, "نوع التسوية");
        Fields.Children.Add(direction);
        quantity = QuantityFields(
            product.UnitsPerPack,
            maximumLoose: 0,
            maximumPacks: null,
            product.Packaging.CasesPerPallet,
            product.Packaging.SellingUnit);
        reason = Input("سبب التسوية", "", maximum: 200);
        Action("تسجيل التسوية", () => Save(product), true);
        Action("إلغاء", Cancel, dismiss: true);
        Loaded += delegate { quantity.Focus(); };
    }

    /// <summary>
    /// Read may throw ShopException for bad input, and that message is shown. The count must be
    /// positive and a reason given. The sum is done in long, so stock 5 minus 8 gives −3 and is
    /// rejected, as is any result above int.MaxValue.
    /// </summary>
    private void Save(Product product)
    {
        int count;
        try
        {
            count = quantity.Read();
        }
        catch (ShopException problem)
        {
            Error.Text = problem.Message;
            return;
        }
        if (count <= 0 || Reason.Length == 0)
        {
            Error.Text = "اكتب عدد وحدات أكبر من صفر وسبب التسوية.";
            return;
        }
        Quantity = direction.SelectedIndex == 1 ? -count : count;
        var after = (long)product.Stock + Quantity;
        if (after < 0 || after > int.MaxValue)
        {
            Error.Text = "الكمية هتطلع الرصيد خارج النطاق المسموح.";
            return;
        }
        DialogResult = true;
    }
}

/// <summary>
/// Lists held sales. It returns the chosen sale's Id and whether the cashier asked to resume or
/// delete it.
/// </summary>
internal sealed class HeldWindow : FormWindow
{
    /// <summary>
    /// Wraps a held sale with preformatted text for the item template. The date uses the invariant
    /// culture, so its layout does not vary with system settings.
    /// </summary>
    private sealed record Row(HeldSale Sale)
    {
        public string DateText => Sale.HeldAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
        public string Quantity => $"{Sale.Quantity} وحدة";
        public string TotalText => Money.Format(Sale.Total) + " ج.م.";
    }

    private readonly ListBox list = new()
    {
        MinHeight = 100,
        MaxHeight = 300,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
    };

    public Guid? Selected { get; private set; }
    public bool Remove { get; private set; }

    public HeldWindow(IReadOnlyList<HeldSale> sales) : base("الفواتير المعلّقة", 520, "ReceiptIcon")
    {
        Note("اختار فاتورة عشان تكمل البيع عليها.");
        list.ItemTemplate = (System.Windows.DataTemplate)FindResource("HeldSaleTemplate");
        list.ItemsSource = sales.Select(sale => new Row(sale)).ToArray();
        // Preselecting the first row lets Resume work at once. With no sales, SelectedItem stays
        // null and Choose does nothing.
        list.SelectedIndex = 0;
        // Only a left double-click that lands inside an item resumes, so double-clicking empty
        // list space or the scrollbar does nothing.
        list.MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left &&
                e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(list, source) is ListBoxItem)
                Choose(false);
        };
        AutomationProperties.SetName(list, "الفواتير المعلّقة");
        Fields.Children.Add(list);
        Action("استئناف", () => Choose(false), true);
        Action("حذف", () => Choose(true));
        Action("إغلاق", Cancel, dismiss: true);
        Loaded += delegate { list.Focus(); };
    }

    /// <summary>
    /// The same path serves resume and delete, and the flag tells the caller which one was chosen.
    /// </summary>
    private void Choose(bool remove)
    {
        if (list.SelectedItem is not Row row) return;
        Selected = row.Sale.Id;
        Remove = remove;
        DialogResult = true;
    }
}
