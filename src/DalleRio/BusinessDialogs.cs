/*
 * Builds the modal WPF dialogs for the shop's business operations: employees, suppliers, sale and
 * purchase returns, receiving purchases, cash movements and counts, journal entries and stock
 * valuation. Most methods create a BusinessForm, add fields, and register a save callback that
 * reads control values on the UI thread and then runs the ShopDatabase call on a worker through
 * Task.Run. They return whether ShowDialog reported true. Running totals and previews are
 * recomputed from change events, with unparsable input counted as zero or shown blank. Receiving a
 * purchase opens a nested line editor that writes into an observable row collection, and that
 * collection drives the invoice total and the post button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DalleRio.Core;

namespace DalleRio;

internal static class BusinessDialogs
{
    /// <summary>
    /// Shows the per-piece cost for a purchase line. An exact cost is formatted with Money.Format
    /// when there is no carton or the carton price divides evenly by the pack size. Otherwise the
    /// cost is approximated as price / (100 × units) to four invariant decimals. For example, a
    /// carton price of 1000 over 3 units leaves a remainder of 1, so the text is "≈ 3.3333". A
    /// price of 1200 over 3 divides evenly, so unitCost is formatted instead.
    /// </summary>
    internal static string PurchasePieceCost(long unitCost, CartonPurchase? carton)
    {
        return carton is null || carton.Price % carton.UnitsPerPack == 0
            ? Money.Format(unitCost)
            : "≈ " + (carton.Price / (100m * carton.UnitsPerPack)).ToString(
                "N4", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static Employee? EditEmployee(
        Window owner,
        ShopDatabase db,
        ShopSession manager,
        Employee? employee)
    {
        // A null employee means adding a new one; otherwise the same form edits the given record.
        var form = new BusinessForm(employee is null ? "إضافة موظف" : "تعديل الموظف", 565, "CardIcon") { Owner = owner };
        var name = form.Field("اسم الموظف", employee?.Name ?? "");
        // The active/suspended choice exists only when editing, so a new employee is always saved
        // as active (see the state null check in the save callback).
        ComboBox? state = null;
        if (employee is not null)
        {
            state = form.Choice("الحالة", ["نشط", "موقوف"]);
            state.SelectedIndex = employee.Active ? 0 : 1;
        }
        form.Hint("الأقسام المسموح بيها وإجراءاتها");
        var permissions = new WrapPanel { Margin = new(0, 0, 0, 10) };
        form.Add(permissions);
        (ShopSection Section, string Label)[] sections =
        [
            (ShopSection.Cashier, "الكاشير"),
            (ShopSection.Inventory, "المخزون"),
            (ShopSection.Invoices, "سجل الفواتير"),
            (ShopSection.Purchases, "المشتريات"),
            (ShopSection.Cash, "الخزنة"),
            (ShopSection.Accounting, "المحاسبة"),
            (ShopSection.Reports, "التقارير"),
            (ShopSection.Overview, "الرئيسية")
        ];
        // A new employee starts with only the cashier section checked; an existing one gets a box
        // checked for each flag set in its Sections mask.
        var allowed = employee?.Sections ?? ShopSection.Cashier;
        foreach (var (section, label) in sections)
            permissions.Children.Add(new CheckBox
            {
                Tag = section, Content = label, Width = 145,
                IsChecked = (allowed & section) != 0,
                Margin = new(0, 4, 4, 4)
            });
        form.Hint("دخول الطوارئ اختياري. كلمة السر من 8 أحرف على الأقل.");
        // The label differs when a password already exists, because leaving the field empty keeps
        // the current password rather than removing it.
        var password = form.Secret(employee?.HasEmergencyPassword == true
            ? "كلمة سر طوارئ جديدة (اختياري)" : "كلمة سر الطوارئ (اختياري)");
        CheckBox? remove = null;
        if (employee?.HasEmergencyPassword == true)
        {
            // The removal option appears only for employees who already have an emergency
            // password. Checking it clears and disables the password box, so a new password and a
            // removal can't be sent together.
            remove = new() { Content = "إلغاء دخول الطوارئ لهذا الموظف", Margin = new(0, 6, 0, 2) };
            form.Add(remove);
            remove.Checked += (_, _) =>
            {
                password.Clear();
                password.IsEnabled = false;
            };
            remove.Unchecked += (_, _) => password.IsEnabled = true;
        }
        Employee? saved = null;
        form.AddSave("حفظ الموظف", async () =>
        {
            // Control values are read here on the UI thread because WPF controls can't be touched
            // from inside Task.Run.
            var employeeName = name.Text;
            var active = state is null || state.SelectedIndex == 0;
            // ORs the Tag flag of every checked box into one mask. For example, checking Cashier
            // and Reports yields Cashier | Reports, and no checks yield None.
            var sections = permissions.Children.OfType<CheckBox>()
                .Where(box => box.IsChecked == true)
                .Aggregate(ShopSection.None, (allowed, box) => allowed | (ShopSection)box.Tag);
            var emergency = password.Password;
            var removePassword = remove?.IsChecked == true;
            // An empty password is sent as null, meaning no new emergency password; removePassword
            // is a separate flag.
            saved = await Task.Run(() => db.SaveEmployee(
                employee?.Id,
                employeeName,
                active,
                sections,
                emergency.Length == 0 ? null : emergency,
                removePassword,
                manager));
        });
        // saved is set only by a successful save, so a cancelled dialog returns null even if an
        // earlier save attempt ran.
        return form.ShowDialog() == true ? saved : null;
    }

    public static bool AddSupplier(Window owner, ShopDatabase db)
    {
        var form = new BusinessForm("مورد جديد", 500, "StoreIcon") { Owner = owner };
        var name = form.Field("اسم المورد", "");
        var phone = form.Field("رقم الهاتف", "", 60);
        var balance = form.Field("مستحق افتتاحي للمورد · اختياري", "", numeric: true);
        form.AddSave("حفظ المورد", async () =>
        {
            // Unlike the other amount fields, this call passes true as a second argument; the
            // field is labelled optional.
            var amount = BusinessForm.Amount(balance, true);
            var supplierName = name.Text;
            var number = phone.Text;
            await Task.Run(() => db.AddSupplier(supplierName, number, amount));
        });
        return form.ShowDialog() == true;
    }

    public static bool PaySupplier(Window owner, ShopDatabase db, Supplier supplier)
    {
        var form = new BusinessForm("سداد مورد", 500, "CashIcon") { Owner = owner };
        form.Hint($"{supplier.Name} · مستحق {Money.Format(supplier.Due)} ج.م.");
        var amount = form.Field("مبلغ السداد", "", numeric: true);
        var method = form.Choice("الدفع من", ["الخزنة", "البنك"]);
        var memo = form.Field("ملاحظات", "");
        form.AddSave("تسجيل السداد", async () =>
        {
            var paid = BusinessForm.Amount(amount);
            // The cast maps the choice index straight to the enum value, so the order of the
            // choice list must match PurchaseMethod's numeric values.
            var tender = (PurchaseMethod)method.SelectedIndex;
            var note = memo.Text;
            await Task.Run(() => db.PaySupplier(supplier.Id, paid, tender, note));
        });
        return form.ShowDialog() == true;
    }

    public static bool ReturnSale(Window owner, ShopDatabase db, Receipt receipt, ShopSession session)
    {
        // Maps product id to the quantity already returned against this receipt, so repeated
        // partial returns can't exceed what was sold.
        var returned = db.SaleReturnedQuantities(receipt.Number);
        var form = new BusinessForm($"مرتجع فاتورة #{receipt.Number}", 620, "ReceiptIcon") { Owner = owner };
        form.Hint($"إجمالي الفاتورة {Money.Format(receipt.Total)} ج.م. · المرتجع متاح للمدير فقط.");
        var fields = new List<(SaleItem Item, int Available, TextBox Input)>();
        foreach (var item in receipt.Items)
        {
            // For example, 5 sold with 2 already returned leaves 3 available. Lines with nothing
            // left get no input field.
            var available = item.Quantity - (returned.TryGetValue(item.ProductId, out var done) ? done : 0);
            if (available <= 0) continue;
            fields.Add((item, available, form.Field($"{item.Name} · المتاح {available} · الكمية المرتجعة", "0", 8, numeric: true)));
        }
        // Thrown before the dialog is shown, so a fully returned receipt never opens an empty
        // form.
        if (fields.Count == 0) throw new ShopException("الفاتورة دي اتردت بالكامل بالفعل.");
        var total = form.Hint("إجمالي المرتجع 0.00 ج.م.");
        var method = form.Choice("رد المبلغ إلى", ["الخزنة", "تسويات الفيزا"]);
        var reason = form.Field("سبب المرتجع", "", 200);
        // Recomputes the refund preview as unit price × entered count over all fields. A field
        // whose text fails ReadCount adds 0 instead of stopping the preview.
        void Refresh(object? _, TextChangedEventArgs __)
        {
            var value = fields.Sum(field =>
            {
                try { return field.Item.UnitPrice * ReadCount(field.Input, field.Available); }
                catch (ShopException) { return 0L; }
            });
            total.Text = $"إجمالي المرتجع {Money.Format(value)} ج.م.";
        }
        foreach (var field in fields) field.Input.TextChanged += Refresh;
        form.AddSave("تسجيل مرتجع الزبون", async () =>
        {
            var lines = fields.Select(field => new SaleReturnLine(
                    field.Item.ProductId, field.Item.Name, field.Item.UnitPrice,
                    ReadCount(field.Input, field.Available)))
                .Where(item => item.Quantity > 0).ToArray();
            if (lines.Length == 0) throw new ShopException("اكتب كمية مرتجعة لصنف واحد على الأقل.");
            // Relies on the choice order matching PaymentMethod's numeric values, as with the
            // other index casts.
            var refund = (PaymentMethod)method.SelectedIndex;
            var note = reason.Text;
            // A fresh request id is made on each save click, unlike the invoice and cash-count
            // dialogs, which fix theirs once per dialog.
            await Task.Run(() => db.ReturnSaleForUser(
                Guid.NewGuid(), receipt.Number, lines, refund, note, session));
        });
        // Fills in the total once before any text changes. The event args are never read, so null
        // is passed.
        Refresh(null, null!);
        return form.ShowDialog() == true;
    }

    public static bool ReturnPurchase(
        Window owner,
        ShopDatabase db,
        ShopSession session,
        Purchase purchase,
        IReadOnlyList<PurchaseLine> lines)
    {
        // Same availability rule as sale returns: purchased quantity minus quantity already
        // returned per product.
        var returned = db.PurchaseReturnedQuantities(purchase.Number);
        var form = new BusinessForm($"مرتجع فاتورة شراء #{purchase.Number}", 700, "ReceiveIcon")
        {
            Owner = owner
        };
        form.Hint($"المورد · {purchase.Supplier} · المرتجع متاح للمدير فقط.");
        var fields = new List<(PurchaseLine Line, int Available, TextBox Input)>();
        foreach (var line in lines)
        {
            var available = line.Quantity - (returned.TryGetValue(line.ProductId, out var done) ? done : 0);
            if (available <= 0) continue;
            fields.Add((line, available, form.Field(
                $"{line.Name} · المتاح {available} · الكمية المرتجعة", "0", 8, numeric: true)));
        }
        if (fields.Count == 0) throw new ShopException("فاتورة المورد دي اتردت بالكامل بالفعل.");
        var total = form.Hint("إجمالي المرتجع 0.00 ج.م.");
        var method = form.Choice("طريقة التسوية", ["خصم من مستحق المورد", "رد من الخزنة", "رد من البنك"]);
        var reason = form.Field("سبب المرتجع", "", 200);
        void Refresh(object? _, TextChangedEventArgs __)
        {
            var value = fields.Sum(field =>
            {
                // Purchase returns are valued at the line's unit cost, not a sale price.
                try { return field.Line.UnitCost * ReadCount(field.Input, field.Available); }
                catch (ShopException) { return 0L; }
            });
            total.Text = $"إجمالي المرتجع {Money.Format(value)} ج.م.";
        }
        foreach (var field in fields) field.Input.TextChanged += Refresh;
        form.AddSave("تسجيل مرتجع المورد", async () =>
        {
            var result = fields.Select(field => new PurchaseReturnLine(
                    field.Line.ProductId, field.Line.Name,
                    ReadCount(field.Input, field.Available), field.Line.UnitCost))
                .Where(item => item.Quantity > 0).ToArray();
            if (result.Length == 0) throw new ShopException("اكتب كمية مرتجعة لصنف واحد على الأقل.");
            // The settlement is mapped explicitly: 0 deducts from the supplier's due (Credit), 1
            // refunds from the cash drawer, and any other index refunds from the bank.
            var settlement = method.SelectedIndex switch
            {
                0 => PurchaseMethod.Credit,
                1 => PurchaseMethod.Cash,
                _ => PurchaseMethod.Bank
            };
            var note = reason.Text;
            await Task.Run(() => db.ReturnPurchaseForUser(
                Guid.NewGuid(), purchase.Number, result, settlement, note, session));
        });
        Refresh(null, null!);
        return form.ShowDialog() == true;
    }

    /// <summary>
    /// Parses a return quantity and enforces 0 ≤ value ≤ available. NumberStyles.None rejects
    /// signs, spaces inside the number and thousands separators, so "-1" or "1,000" fails.
    /// Out-of-range or unparsable text throws a ShopException naming the allowed range; the refresh
    /// handlers catch it and the save callbacks let it propagate.
    /// </summary>
    private static int ReadCount(TextBox input, int available)
    {
        if (!int.TryParse(Money.Digits(input.Text.Trim()), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value) || value is < 0 || value > available)
            throw new ShopException($"اكتب كمية من 0 إلى {available}.");
        return value;
    }

    /// <summary>
    /// Without a supplier argument, a picker asks for one first; cancelling it or picking nothing
    /// returns false without opening the invoice.
    /// </summary>
    public static bool Receive(Window owner, ShopDatabase db, ShopSession session, Supplier? supplier = null)
    {
        if (supplier is null)
        {
            var picker = new EntityPicker<Supplier>(
                "اختار المورد", db.Suppliers, nameof(Supplier.Name))
            { Owner = owner };
            if (picker.ShowDialog() != true || picker.Selected is null) return false;
            supplier = picker.Selected;
        }
        var form = new BusinessForm("فاتورة مشتريات", 790, "ReceiveIcon") { Owner = owner };
        form.Hint($"المورد · {supplier.Name}");
        var meta = new StackPanel { Margin = new(0, 0, 8, 0) };
        var payment = new StackPanel();
        // A one-row UniformGrid puts the reference field and the payment choice side by side in
        // equal columns.
        form.Add(new UniformGrid { Rows = 1, Children = { meta, payment } });
        var reference = form.Field("رقم فاتورة المورد · اختياري", "", 80, parent: meta);
        var method = form.Choice("طريقة الدفع", ["نقدي · الخزنة", "تحويل · البنك", "آجل · على حساب المورد"], parent: payment);
        var barcode = form.Field("باركود الصنف · امسح بالقارئ واضغط Enter", "", 80);
        // Barcodes are read left to right even though the form flows right to left.
        barcode.FlowDirection = FlowDirection.LeftToRight;
        var scanStatus = form.Hint("F2 للرجوع إلى مسح الباركود. أو اضغط «إضافة بند» للبحث بالاسم والصورة.");
        // A polite live region makes screen readers announce status changes after each scan.
        System.Windows.Automation.AutomationProperties.SetLiveSetting(
            scanStatus, System.Windows.Automation.AutomationLiveSetting.Polite);
        var rows = new System.Collections.ObjectModel.ObservableCollection<PurchaseRow>();
        var productTemplate = (DataTemplate)form.FindResource("PurchaseProductTemplate");
        var table = BusinessForm.Table(rows, ("القطع", nameof(PurchaseRow.Quantity), 0.75),
            ("سعر الكرتونة", nameof(PurchaseRow.Carton), 1.2),
            ("تكلفة القطعة", nameof(PurchaseRow.Unit), 1.3),
            ("الإجمالي", nameof(PurchaseRow.Total), 1.2));
        // NaN lets rows grow to fit the product template, while 84 keeps a minimum height.
        table.RowHeight = double.NaN;
        table.MinRowHeight = 84;
        table.Columns.Insert(0, new DataGridTemplateColumn
        {
            Header = "الصنف",
            Width = new DataGridLength(3, DataGridLengthUnitType.Star),
            CellTemplate = (DataTemplate)form.FindResource("PurchaseLineProductTemplate")
        });
        var actions = new WrapPanel();
        form.Add(actions);
        form.Add(table);
        var total = new TextBlock { FontSize = 19, FontWeight = FontWeights.Bold, Margin = new(0, 10, 0, 0) };
        form.Add(total);
        // Every CollectionChanged recomputes the total, including the replace that happens when a
        // line is edited in place.
        void RefreshTotal() => total.Text = "الإجمالي   " +
            Money.Format(rows.Sum(row => row.Item.Total)) + " ج.م.";
        rows.CollectionChanged += (_, _) => RefreshTotal();
        RefreshTotal();
        // Opens a paged product search of 40 per page, filtered by category and department, that
        // can also resolve a scanned code. A chosen product goes to the line editor, and focus
        // then returns to the barcode box for the next scan.
        form.Button("إضافة بند", () =>
        {
            var categories = new CatalogFilters();
            categories.Bind(db.ProductClassifications());
            var picker = new EntityPicker<ProductCard>(
                "اختار صنف",
                (text, page, selection) =>
                {
                    var result = db.SearchProducts(
                        text, selection.Category, page, 40, selection.Department, null, false);
                    return new(result.Items.Select(product => PurchaseCard(db, product)).ToArray(),
                        result.HasMore);
                },
                "Product.Name", categories, productTemplate,
                code => FindPurchaseBarcode(db, code)) { Owner = form, Width = 620 };
            var card = picker.ShowDialog() == true ? picker.Selected : null;
            if (card is not null) EditLine(card);
            barcode.Focus();
        }, actions).Style = (Style)form.FindResource("TintedButton");
        // Guards against a second Enter starting another lookup while one is still running.
        var scanning = false;
        barcode.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != Key.Return) return;
            // Marked handled so Enter doesn't also trigger the form's default button.
            e.Handled = true;
            if (scanning) return;
            var code = barcode.Text;
            scanning = true;
            barcode.IsEnabled = false;
            scanStatus.Text = "جاري البحث عن الصنف…";
            try
            {
                var card = await Task.Run(() => FindPurchaseBarcode(db, code));
                // The lookup awaits off the UI thread; if the form closed meanwhile, nothing more
                // is shown, though the finally block still runs.
                if (!form.IsLoaded) return;
                if (card is null)
                {
                    // An unknown code stays in the box so it can be corrected rather than retyped.
                    scanStatus.Text = "الباركود غير مسجّل لصنف. راجعه أو استخدم «إضافة بند» للبحث بالاسم والصورة.";
                    return;
                }
                barcode.Clear();
                scanStatus.Text = "F2 للرجوع إلى مسح الباركود. أو اضغط «إضافة بند» للبحث بالاسم والصورة.";
                EditLine(card);
            }
            catch (Exception ex)
            {
                // Any lookup failure is shown as status text instead of escaping the event
                // handler.
                scanStatus.Text = App.Describe(ex);
            }
            finally
            {
                scanning = false;
                barcode.IsEnabled = true;
                barcode.Focus();
                // Re-enabled and fully selected so the next scan replaces the old text.
                barcode.SelectAll();
            }
        };
        form.Loaded += (_, _) => barcode.Focus();
        form.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F2) return;
            e.Handled = true;
            barcode.Focus();
            barcode.SelectAll();
        };
        // Starts disabled and is enabled only while a table row is selected.
        var removeLine = form.Button("حذف البند", () =>
        {
            if (table.SelectedItem is PurchaseRow row) rows.Remove(row);
        }, actions);
        removeLine.IsEnabled = false;
        table.SelectionChanged += (_, _) => removeLine.IsEnabled = table.SelectedItem is PurchaseRow;
        // Adds or edits the single row for a product. If the product is already on the invoice,
        // its row is edited, so each product appears at most once.
        void EditLine(ProductCard card)
        {
            var product = card.Product;
            var previous = rows.FirstOrDefault(row => row.Item.ProductId == product.Id);
            var dialog = new BusinessForm(previous is null ? "إضافة بند" : "تعديل البند", 500, "BoxIcon")
            { Owner = form };
            dialog.Add(new ContentControl
            {
                Content = card, ContentTemplate = productTemplate,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            });
            var size = product.UnitsPerPack;
            var previousCarton = previous?.Item.Carton;
            // A previous carton price is reused only if its pack size still matches the product's
            // current UnitsPerPack.
            var defaultCarton = previousCarton is not null && previousCarton.UnitsPerPack == size
                ? previousCarton
                : null;
            // The quantity starts from the existing row. For a new line it is 1 for single units
            // and 0 for packs.
            var qty = dialog.QuantityFields(
                size,
                previous?.Quantity ?? (size == 1 ? 1 : 0),
                defaultCarton?.Count,
                product.Packaging.CasesPerPallet,
                product.Packaging.SellingUnit);
            if (product.Packaging.Mode == SupplyMode.Unknown)
                dialog.Hint("مواصفة التوريد غير موثّقة. الكمية هنا بوحدة البيع فقط؛ حدّد الكرتونة من تعديل الصنف.");
            var lastCarton = size <= 1 ? null : db.LastCartonPrice(product.Id, size);
            // Mode 0 prices per selling unit, mode 1 per carton. Single units always use 0. A new
            // pack line starts in carton mode only when a last carton price exists. An existing
            // line keeps the mode it was saved with.
            var mode = size <= 1 || (previousCarton is null && (previous is not null || lastCarton is null)) ? 0 : 1;
            // Holds one edit text per mode, so switching basis doesn't lose what was typed. For
            // example, typing 2.50 in unit mode, switching to carton mode and back restores 2.50.
            var prices = new[] { EditAmount(previousCarton is null ? previous?.Item.UnitCost : null), EditAmount(defaultCarton?.Price ?? lastCarton) };
            var basis = size > 1 ? dialog.Choice("التسعير", ["بوحدة البيع", "بالكرتونة / الشرنك"]) : null;
            if (basis is not null) basis.SelectedIndex = mode;
            var value = dialog.Field(size > 1 ? "سعر الشراء بالجنيه" : "تكلفة وحدة البيع بالجنيه",
                prices[mode], numeric: true);
            var preview = dialog.Hint("");
            System.Windows.Automation.AutomationProperties.SetLiveSetting(
                preview, System.Windows.Automation.AutomationLiveSetting.Polite);
            TextBox? salePrice = null;
            // The new sale price field appears only for sessions that can access Inventory.
            if (session.CanAccess(ShopSection.Inventory))
            {
                dialog.Hint($"سعر وحدة البيع الحالي {Money.Format(product.Price)} ج.م.");
                salePrice = dialog.Field(
                    "سعر بيع جديد للوحدة (اختياري)",
                    EditAmount(previous?.Item.NewSalePrice),
                    numeric: true);
            }
            if (basis is not null)
                basis.SelectionChanged += (_, _) =>
                {
                    if (basis.SelectedIndex < 0) return;
                    // Saves the current text under the old mode before switching, then loads the
                    // new mode's text.
                    prices[mode] = value.Text;
                    mode = basis.SelectedIndex;
                    value.Text = prices[mode];
                    Refresh();
                };
            value.TextChanged += (_, _) => Refresh();
            qty.Changed += Refresh;
            // Builds the line from the current inputs. In carton mode the unit cost is the carton
            // amount divided by the pack size using long division, so an amount of 1000 over 12
            // gives 83. That is why PurchasePieceCost shows an approximation. CasesPerPallet is
            // recorded only when pallets were entered.
            PurchaseItem Build(long? newPrice = null)
            {
                var count = qty.ReadQuantities();
                var amount = BusinessForm.Amount(value);
                var carton = mode == 1 ? new CartonPurchase(count.Cartons, size, amount) : null;
                var item = new PurchaseItem(product.Id, count.Units, carton is null ? amount : amount / size)
                {
                    Carton = carton,
                    NewSalePrice = newPrice,
                    Pallets = count.Pallets,
                    CasesPerPallet = count.Pallets <= 0 ? null : product.Packaging.CasesPerPallet
                };
                item.Validate();
                return item;
            }
            // Any ShopException from reading or validating the inputs blanks the preview instead
            // of showing a stale figure.
            void Refresh()
            {
                try
                {
                    var item = Build();
                    preview.Text = $"تكلفة وحدة البيع {PurchasePieceCost(item.UnitCost, item.Carton)} · إجمالي البند {Money.Format(item.Total)} ج.م.";
                }
                catch (ShopException)
                {
                    preview.Text = "";
                }
            }
            Refresh();
            dialog.AddSave("حفظ البند", async () =>
            {
                // A missing or blank sale price field means no price change (null).
                var newPrice = salePrice is null || string.IsNullOrWhiteSpace(salePrice.Text)
                    ? (long?)null
                    : BusinessForm.Amount(salePrice);
                var item = new PurchaseRow(card, Build(newPrice));
                // Replacing at the old index keeps the row's position in the table.
                if (previous is null) rows.Add(item);
                else rows[rows.IndexOf(previous)] = item;
                // The save callback must return a task, but adding a row is synchronous.
                await Task.CompletedTask;
            });
            dialog.Loaded += (_, _) => qty.Focus();
            dialog.ShowDialog();
        }
        // Created once per invoice dialog, so every post attempt from this dialog sends the same
        // request id.
        var request = Guid.NewGuid();
        var supplierId = supplier.Id;
        var post = form.AddSave("ترحيل الفاتورة", async () =>
        {
            var purchaseRows = rows.Select(row => row.Item).ToArray();
            var supplierRef = reference.Text;
            var tender = (PurchaseMethod)method.SelectedIndex;
            await Task.Run(() => db.ReceivePurchase(
                request, supplierId, supplierRef, tender, purchaseRows, session));
        });
        // Posting stays disabled while the invoice has no lines.
        post.IsEnabled = rows.Count > 0;
        rows.CollectionChanged += (_, _) => post.IsEnabled = rows.Count > 0;
        return form.ShowDialog() == true;
    }

    /// <summary>
    /// Blank codes return null without querying. Otherwise the product is looked up by barcode and
    /// wrapped with its thumbnail.
    /// </summary>
    internal static ProductCard? FindPurchaseBarcode(ShopDatabase db, string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var product = db.FindBarcode(code);
        return product is null ? null : PurchaseCard(db, product);
    }

    /// <summary>
    /// Image bytes are fetched and decoded at 128 only for products that have an image.
    /// </summary>
    private static ProductCard PurchaseCard(ShopDatabase db, Product product) =>
        new(product, product.HasImage
            ? ProductImages.Decode(db.ProductImage(product.Id), 128) : null);

    /// <summary>
    /// Null means no stored value and becomes an empty field.
    /// </summary>
    private static string EditAmount(long? amount) => amount is null
        ? ""
        : FormWindow.EditableMoney(amount.Value);

    public static bool RecordCashMovement(Window owner, ShopDatabase db, CashMovement movement)
    {
        // The movement kind picks the title, icon and button text; the same amount and note fields
        // serve both.
        var deposit = movement == CashMovement.Deposit;
        var form = new BusinessForm(deposit ? "إيداع في الخزنة" : "سحب من الخزنة", 500, deposit ? "ReceiveIcon" : "CashIcon") { Owner = owner };
        var amount = form.Field("المبلغ بالجنيه", "", numeric: true);
        var note = form.Field("ملاحظة (اختياري)", "", 180);
        form.AddSave(deposit ? "تسجيل الإيداع" : "تسجيل السحب", async () =>
        {
            var value = BusinessForm.Amount(amount);
            var description = note.Text;
            await Task.Run(() => db.RecordCashMovement(movement, value, description));
        });
        return form.ShowDialog() == true;
    }

    public static bool RecordCashCount(
        Window owner,
        ShopDatabase db,
        ShopSession session,
        CashCountSnapshot snapshot)
    {
        var form = new BusinessForm("جرد الخزنة", 500, "CashIcon") { Owner = owner };
        form.Hint($"الرصيد المسجّل  {Money.Format(snapshot.Balance)} ج.م.");
        var counted = form.Field("الكاش اللي عدّيته بالجنيه", "", 16, numeric: true);
        var result = form.Hint("اكتب المبلغ عشان تشوف فرق الجرد.");
        System.Windows.Automation.AutomationProperties.SetLiveSetting(
            result, System.Windows.Automation.AutomationLiveSetting.Polite);
        var note = form.Field("ملاحظة (اختياري)", "", 180);
        // Fixed for the life of the dialog, so a retried save sends the same request id.
        var request = Guid.NewGuid();
        var save = form.AddSave("حفظ الجرد", async () =>
        {
            var value = BusinessForm.Amount(counted);
            var description = note.Text;
            await Task.Run(() => db.RecordCashCount(
                session, request, snapshot, value, description));
        });
        // Saving starts disabled and is enabled only for an amount that parses and doesn't exceed
        // ShopDatabase.MaxCashCount.
        save.IsEnabled = false;
        counted.TextChanged += (_, _) =>
        {
            var valid = Money.TryParse(counted.Text, out var value) &&
                value <= ShopDatabase.MaxCashCount;
            save.IsEnabled = valid;
            result.Text = valid
                ? CashDifference(checked(value - snapshot.Balance))
                : "اكتب مبلغًا صحيحًا بالجنيه.";
        };
        form.Loaded += (_, _) => counted.Focus();
        return form.ShowDialog() == true;
    }

    public static bool ReviewCashCount(
        Window owner,
        ShopDatabase db,
        ShopSession session,
        CashCount count)
    {
        var form = new BusinessForm($"جرد الخزنة #{count.Id}", 500, "CashIcon") { Owner = owner };
        form.Hint($"{count.CountedAt:dd/MM/yyyy HH:mm} · {count.CountedBy}");
        form.Hint($"الرصيد المسجّل  {Money.Format(count.Expected)} ج.م.");
        form.Hint($"الكاش المعدود  {Money.Format(count.Counted)} ج.م.");
        form.Hint(CashDifference(count.Difference));
        if (count.Note.Length > 0) form.Hint(count.Note);
        // Only a manager viewing a count that can still be settled gets the reason field and the
        // post button. Everyone else gets a read-only summary.
        if (session.IsManager && count.CanSettle)
        {
            form.Hint("اعتماد التسوية يرحّل قيدًا ويضبط رصيد الخزنة على المبلغ المعدود.");
            var reason = form.Field("سبب التسوية", "", 150);
            var save = form.AddSave("اعتماد وترحيل التسوية", async () =>
            {
                var description = reason.Text;
                await Task.Run(() => db.SettleCashCount(session, count.Id, description));
            });
            // A settlement needs a non-blank reason before it can be posted.
            save.IsEnabled = false;
            reason.TextChanged += (_, _) =>
                save.IsEnabled = !string.IsNullOrWhiteSpace(reason.Text);
        }
        else
        {
            // Checked in order: an existing settlement entry, a zero difference, settlement
            // available to a manager, and otherwise a new count is needed first.
            form.Hint(count.SettlementEntry is { } entry
                ? $"تمت التسوية بقيد رقم {entry}."
                : count.Difference == 0 ? "الرصيد مطابق."
                : count.CanSettle ? "التسوية متاحة للمدير."
                : "اعمل جرد جديد قبل التسوية.");
            form.AddClose();
        }
        return form.ShowDialog() == true;
    }

    /// <summary>
    /// Zero reads as matching, a positive value as a surplus and a negative value as a shortage,
    /// shown as its absolute amount.
    /// </summary>
    public static string CashDifference(long difference) => difference switch
    {
        0 => "مطابق",
        > 0 => "زيادة  " + Money.Format(difference) + " ج.م.",
        _ => "عجز  " + Money.Format(Math.Abs(difference)) + " ج.م."
    };

    public static bool AddJournal(Window owner, ShopDatabase db, bool expense = false)
    {
        var form = new BusinessForm(expense ? "تسجيل مصروف" : "قيد يومية", 650, expense ? "CashIcon" : "LedgerIcon") { Owner = owner };
        // Defaults to today, and DisplayDateEnd keeps future days out of the calendar.
        var day = new DatePicker { SelectedDate = DateTime.Today, DisplayDateEnd = DateTime.Today };
        System.Windows.Automation.AutomationProperties.SetName(day, "تاريخ القيد");
        form.Hint("تاريخ القيد");
        form.Add(day);
        var memo = form.Field("البيان", "", 200);
        // Expense mode posts a fixed two-line entry, debiting Expenses and crediting cash or bank
        // by the same amount. It is balanced by construction and returns early without the line
        // table.
        if (expense)
        {
            var amount = form.Field("المبلغ بالجنيه", "", numeric: true);
            var treasury = form.Choice("الدفع من", ["الخزنة", "البنك"]);
            form.AddSave("ترحيل المصروف", async () =>
            {
                var value = BusinessForm.Amount(amount);
                var date = SelectedDay(day);
                var description = memo.Text;
                var cash = treasury.SelectedIndex == 0 ? Accounts.Cash : Accounts.Bank;
                await Task.Run(() => db.AddJournal(date, description,
                [new(Accounts.Expenses, value, 0), new(cash, 0, value)]));
            });
            return form.ShowDialog() == true;
        }
        var rows = new System.Collections.ObjectModel.ObservableCollection<EntryRow>();
        var table = BusinessForm.Table(rows, ("الحساب", nameof(EntryRow.Name), 2.5),
            ("مدين", nameof(EntryRow.DebitText), 1), ("دائن", nameof(EntryRow.CreditText), 1));
        form.Add(table);
        var balance = new TextBlock { FontWeight = FontWeights.Bold, Margin = new(0, 10, 0, 0) };
        form.Add(balance);
        form.Button("إضافة طرف", () =>
        {
            // Adding stops silently at 100 lines.
            if (rows.Count >= 100) return;
            var addDialog = new BusinessForm("طرف القيد", 500, "LedgerIcon") { Owner = form };
            // Only accounts marked Manual can be picked for a hand-made entry.
            var account = addDialog.Choice("الحساب",
                Accounts.All.Where(e => e.Manual).ToArray(), display: nameof(Account.Name));
            var direction = addDialog.Choice("الطرف", ["مدين", "دائن"]);
            var amount = addDialog.Field("المبلغ بالجنيه", "", numeric: true);
            addDialog.AddSave("إضافة الطرف", () =>
            {
                var value = BusinessForm.Amount(amount);
                // Amounts must be above 0 and at most 99,999,999,000; a missing account selection
                // is rejected the same way.
                if (value is <= 0 or > 99_999_999_000 || account.SelectedItem is not Account selected)
                    throw new ShopException("اختار حساب واكتب مبلغ موجب في النطاق المسموح.");
                rows.Add(new(selected, value, direction.SelectedIndex == 0));
                return Task.CompletedTask;
            });
            addDialog.ShowDialog();
        });
        form.Button("حذف الطرف", () =>
        {
            if (table.SelectedItem is EntryRow selected) rows.Remove(selected);
        });
        var post = form.AddSave("ترحيل القيد", () =>
        {
            var date = SelectedDay(day);
            var description = memo.Text;
            // Each row fills exactly one side: a debit row gives (amount, 0) and a credit row
            // gives (0, amount).
            var entryLines = rows.Select(row => new JournalLine(
                    row.Account.Code, row.Debit ? row.Amount : 0, row.Debit ? 0 : row.Amount))
                .ToArray();
            return Task.Run(() => db.AddJournal(date, description, entryLines));
        });
        // Takes (object?, object?) so the same method can subscribe to collection, text and date
        // change events. It enables posting only when debits equal credits and are above zero, a
        // date is selected, and the description isn't blank. For example, debit 500 against
        // credits of 300 and 200 balances.
        void RefreshBalance(object? _1, object? _2)
        {
            var debit = rows.Where(row => row.Debit).Sum(row => row.Amount);
            var credit = rows.Where(row => !row.Debit).Sum(row => row.Amount);
            var balanced = debit > 0 && debit == credit;
            balance.Text = "مدين  " + Money.Format(debit) + "   ·   دائن  " +
                Money.Format(credit) + "\n" + (balanced
                    ? "القيد متوازن."
                    : "أضف أطراف القيد لحد ما إجمالي المدين يساوي إجمالي الدائن.");
            post.IsEnabled = balanced && day.SelectedDate is not null &&
                !string.IsNullOrWhiteSpace(memo.Text);
        }
        rows.CollectionChanged += RefreshBalance;
        memo.TextChanged += RefreshBalance;
        day.SelectedDateChanged += RefreshBalance;
        // Sets the initial text and disables posting before any edit.
        RefreshBalance(null, null);
        return form.ShowDialog() == true;
    }

    public static bool ValueStock(
        Window owner,
        ShopDatabase db,
        Product product,
        long quantity)
    {
        var form = new BusinessForm("تقييم الرصيد المتاح", 500, "BoxIcon") { Owner = owner };
        // quantity is only displayed; the save sends just the product id and the per-unit cost.
        form.Hint($"{product.Name} · {quantity} وحدة بلا تكلفة مسجّلة");
        form.Hint("القيمة هتدخل في تكلفة المبيعات القادمة. تكلفة الفواتير القديمة تفضل زي ما اتسجلت.");
        var price = form.Field("تكلفة الوحدة بالجنيه", "", numeric: true);
        form.AddSave("حفظ التقييم", async () =>
        {
            var cost = BusinessForm.Amount(price);
            await Task.Run(() => db.ValueOpeningStock(product.Id, cost));
        });
        return form.ShowDialog() == true;
    }

    /// <summary>
    /// Converts the picker's date to a DateOnly, or throws a ShopException when no date is
    /// selected.
    /// </summary>
    private static DateOnly SelectedDay(DatePicker picker) => picker.SelectedDate is { } date
        ? DateOnly.FromDateTime(date)
        : throw new ShopException("اختار تاريخ صحيح.");

    /// <summary>
    /// One invoice line in the purchase table. Its string properties are the bound columns, and
    /// Item is what gets posted.
    /// </summary>
    private sealed record PurchaseRow(ProductCard Card, PurchaseItem Item)
    {
        public string Name => Card.Product.Name;
        public int Quantity => Item.Quantity;
        public string Unit => BusinessDialogs.PurchasePieceCost(Item.UnitCost, Item.Carton);
        /// <summary>
        /// Lines priced per unit show a dash in the carton column.
        /// </summary>
        public string Carton => Item.Carton is null
            ? "—"
            : Money.Format(Item.Carton.Price);
        public string Total => Money.Format(Item.Total);
    }

    /// <summary>
    /// One journal line in the entry table. The side it isn't on shows a dash.
    /// </summary>
    private sealed record EntryRow(Account Account, long Amount, bool Debit)
    {
        public string Name => Account.Name;
        public string DebitText => Debit ? Money.Format(Amount) : "—";
        public string CreditText => Debit ? "—" : Money.Format(Amount);
    }
}
