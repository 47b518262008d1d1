/*
 * A WPF user control that runs the back-office screens: overview, purchases and suppliers, the
 * cash drawer, employees, accounting and reports. Bind must be called first to supply the database
 * and session, and Open then picks an area, resets tab and paging, settles the date range and
 * calls Refresh. Refresh calls Layout to configure the fixed controls, snapshots the filter
 * fields, and runs LoadDisplay and the totals query on a background task. It then turns the
 * returned Display into grid columns, rows, metric cards and a trend chart. Button handlers open
 * BusinessDialogs or BusinessForm dialogs and reload through Refresh when those dialogs report a
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using DalleRio.Core;

namespace DalleRio;

/// <summary>Business activity, reports and account details.</summary>
[SuppressMessage(
    "StyleCop.CSharp.ReadabilityRules",
    "SA1118:Parameter must not span multiple lines",
    Justification = "The tab and section tables are structural data.")]
public partial class BusinessView : UserControl
{
    /// <summary>
    /// Accounting tab indexes, matching the order of the tab labels Layout builds for the
    /// Accounting area.
    /// </summary>
    private const int ProfitTab = 0;
    private const int JournalTab = 1;
    private const int LedgerTab = 2;
    private const int TrialTab = 3;
    /// <summary>
    /// Indexes the Cash area's tabs, so it shares the value 1 with JournalTab; a mode check must
    /// compare the area as well as the tab.
    /// </summary>
    private const int CashCountsTab = 1;
    private ShopDatabase db = null!;
    private ShopSession session = null!;
    private BusinessArea area;
    private int tab;
    private int page;
    /// <summary>
    /// Counter bumped by each Refresh; a load whose captured value no longer matches is discarded,
    /// so only the newest request updates the screen.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set while Open changes the period preset in code, so ChangePeriod ignores that selection
    /// change instead of reloading.
    /// </summary>
    private bool updatingPeriod;
    private int activeAccount = Accounts.Cash;
    /// <summary>
    /// Last validated period, written only by ApplyCurrentFilters; the date pickers can hold newer,
    /// unapplied values.
    /// </summary>
    private DateOnly start;
    private DateOnly end;
    /// <summary>
    /// Applied search texts and source code, copied from their controls by ApplyCurrentFilters so
    /// paging keeps the filters of the last applied search.
    /// </summary>
    private string supplierQuery = "";
    private string journalQuery = "";
    private string journalSource = "";

    public BusinessView()
    {
        InitializeComponent();
        // The ledger account list starts on its first entry, and ApplyCurrentFilters copies the
        // selected account's code into activeAccount.
        LedgerAccount.ItemsSource = Accounts.All;
        LedgerAccount.SelectedIndex = 0;
        // The empty code heads the list and is shown with the all-sources label, so selecting it
        // passes an empty source to the journal query; every other code is labelled through
        // Source.
        JournalSource.ItemsSource = new[]
        {
            "", "sale", "retained-change", "cash-count", "purchase", "supplier-payment", "supplier-opening",
            "cash-deposit", "cash-withdrawal", "valuation", "adjustment", "manual"
        }.Select(code => new SourceChoice(code, code.Length == 0 ? "كل المصادر" : Source(code))).ToArray();
        JournalSource.SelectedIndex = 0;
    }

    /// <summary>Raised when the special sidebar action is used.</summary>
    internal event Action? CashierRequested;

    /// <summary>Connects already opened data access without creating a window.</summary>
    internal void Bind(ShopDatabase database, ShopSession user)
    {
        // Only stores references; nothing loads until Open, and every other member assumes these
        // are set.
        db = database;
        session = user;
    }

    /// <summary>Opens a visible business area without recreating this companion view.</summary>
    internal async Task Open(BusinessArea destination)
    {
        // Section throws for an unknown area, so an invalid destination fails here before any
        // state changes.
        if (!session.CanAccess(Section(destination))) return;
        area = destination;
        // Each visit starts on the first tab and first page, whatever was shown before.
        tab = page = 0;
        DateTime now = DateTime.Today;
        // When either date picker is empty, the period defaults to the first of the current month
        // through today.
        if (!From.SelectedDate.HasValue || !To.SelectedDate.HasValue)
        {
            From.SelectedDate = new DateTime(now.Year, now.Month, 1);
            To.SelectedDate = now;
        }
        // A reversed range (start after end) fails validation; the pickers are reset to
        // month-to-date and applied again, so start and end hold a valid period before loading.
        if (!ApplyCurrentFilters())
        {
            From.SelectedDate = new DateTime(now.Year, now.Month, 1);
            To.SelectedDate = now;
            ApplyCurrentFilters();
        }
        if (area == BusinessArea.Accounting)
        {
            DateOnly today = DateOnly.FromDateTime(now);
            updatingPeriod = true;
            // Preset 0 is today only, 1 is month-to-date and 2 is custom. For example, a range
            // from the first of the month to today selects 1, and any range not ending today
            // selects 2.
            PeriodPreset.SelectedIndex = end != today ? 2
                : start == today ? 0 : start == new DateOnly(now.Year, now.Month, 1) ? 1 : 2;
            updatingPeriod = false;
        }
        await Refresh();
    }

    /// <summary>True when Buying is showing suppliers.</summary>
    private bool SuppliersMode => area == BusinessArea.Purchases && tab == 1;
    private bool StockMode => area == BusinessArea.Reports && tab == 1;

    /// <summary>True on the Accounting module.</summary>
    private bool AccountingMode => area == BusinessArea.Accounting;
    private bool JournalMode => AccountingMode && tab == JournalTab;
    private bool LedgerMode => AccountingMode && tab == LedgerTab;
    private bool TrialMode => AccountingMode && tab == TrialTab;
    private bool CashCountsMode => area == BusinessArea.Cash && tab == CashCountsTab;
    private bool EmployeesMode => area == BusinessArea.Employees;
    /// <summary>
    /// Every loader and action checks this: the view must be visible, bound to a session, and
    /// allowed into the current area's section.
    /// </summary>
    private bool CanUseArea => IsVisible && session is not null && session.CanAccess(Section(area));
    /// <summary>
    /// Tab 4 of Reports is the employee sales report, which is loaded without the period totals.
    /// </summary>
    private bool EmployeeReport => area == BusinessArea.Reports && tab == 4;

    /// <summary>Rows support the standard invoice and statement view.</summary>
    private bool DetailsMode => EmployeesMode || area == BusinessArea.Purchases
        || JournalMode || LedgerMode || TrialMode || CashCountsMode;

    /// <summary>Adjusts the fixed workspace to the current sidebar item.</summary>
    private void Layout()
    {
        (string heading, string description, string action, string secondary, string[] tabs) = area switch
        {
            BusinessArea.Home => ("نظرة عامة", "أداء المحل خلال الفترة المختارة", "فتح الكاشير",
                "فاتورة مشتريات", Array.Empty<string>()),
            BusinessArea.Purchases => ("المشتريات", "فواتير التوريد وأرصدة الموردين",
                "فاتورة مشتريات", "مورد جديد", ["فواتير المشتريات", "الموردون"]),
            BusinessArea.Cash => ("الخزنة", "رصيد النقدية والحركات والجرد", "جرد الخزنة", "إيداع",
                ["حركة الخزنة", "سجل الجرد"]),
            BusinessArea.Employees => ("الموظفون", "بطاقات الباركود الخاصة بالموظفين", "إضافة موظف", "", []),
            BusinessArea.Accounting => ("المحاسبة", "أرباح المحل وحركة حساباته", "قيد يومية", "تسجيل مصروف",
                ["ملخص الأرباح", "دفتر اليومية", "دفتر الأستاذ", "ميزان المراجعة"]),
            _ => ("التقارير", "المبيعات والمخزون والمشتريات وحركة النقدية", "", "",
                ["المبيعات", "المخزون الحالي", "المشتريات", "حركة النقدية", "مبيعات الموظفين"]),
        };
        Heading.Text = heading;
        Description.Text = description;
        PrimaryLabel.Text = action;
        AutomationProperties.SetName(PrimaryAction, action);
        PrimaryIcon.Data = Icon(area == BusinessArea.Home ? "RegisterIcon" : "PlusIcon");
        SectionIcon.Data = Icon(area switch
        {
            BusinessArea.Home => "HomeIcon",
            BusinessArea.Purchases => "ReceiveIcon",
            BusinessArea.Cash => "CashIcon",
            BusinessArea.Employees => "CardIcon",
            BusinessArea.Accounting => "LedgerIcon",
            _ => "TrendIcon",
        });
        // On Home the primary button opens the cashier, so it appears only for sessions with
        // cashier access; the secondary button starts a purchase and needs purchase access.
        PrimaryAction.Visibility = Visible(action.Length > 0
            && (area != BusinessArea.Home || session.CanAccess(ShopSection.Cashier)));
        SecondaryAction.Content = secondary;
        SecondaryAction.Visibility = Visible(secondary.Length > 0
            && (area != BusinessArea.Home || session.CanAccess(ShopSection.Purchases)));
        // Tabs are rebuilt each time so the Selected flag follows the current tab; the index
        // stored in each choice is what ChangeTab reads back from the button Tag.
        Tabs.ItemsSource = tabs.Select((label, index) => new TabChoice(index, label, index == tab)).ToArray();
        Tabs.Visibility = Visible(tabs.Length > 0);
        FilterPanel.Visibility = Visible(!EmployeesMode);
        FilterControls.Visibility = Visible(!StockMode);
        PeriodTools.Visibility = Visible(!SuppliersMode && !StockMode);
        PeriodPreset.Visibility = Visible(AccountingMode);
        // In Accounting the date pickers show only for the custom preset (2); other areas always
        // show them.
        PeriodDates.Visibility = Visible(!AccountingMode || PeriodPreset.SelectedIndex == 2);
        LedgerAccount.Visibility = Visible(LedgerMode);
        SupplierFilter.Visibility = Visible(SuppliersMode);
        JournalFilters.Visibility = Visible(JournalMode);
        WithdrawAction.Visibility = Visible(area == BusinessArea.Cash && !CashCountsMode);
        // The apply button is hidden in Stock reports and, in Accounting, on the profit and trial
        // tabs unless a custom period is chosen, because the presets there apply themselves
        // through ChangePeriod.
        Filter.Visibility = Visible(!StockMode && (!AccountingMode || JournalMode || LedgerMode
            || PeriodPreset.SelectedIndex == 2));
        DetailAction.Content = EmployeesMode ? "تعديل الموظف"
            : SuppliersMode ? "كشف حساب المورد" : TrialMode ? "فتح دفتر الأستاذ" : CashCountsMode ? "مراجعة الجرد"
            : LedgerMode || JournalMode ? "عرض القيد" : "التفاصيل";
        DetailAction.Visibility = Visible(DetailsMode);
        // Paging is hidden on the accounting profit and trial tabs, which load a single unpaged
        // result.
        Back.Visibility = Next.Visibility = Visible(!AccountingMode || JournalMode || LedgerMode);
        BarcodeAction.Visibility = Visible(EmployeesMode);
        PayAction.Visibility = Visible(SuppliersMode);
        SectionGuide.Text = area switch
        {
            BusinessArea.Accounting when tab == ProfitTab => "الصافي = المبيعات + الإيرادات الأخرى − تكلفة البضاعة − المصروفات.",
            BusinessArea.Accounting when tab == JournalTab => "راجع القيود الآلية واليدوية. اختار قيد عشان تشوف الحسابات اللي اتأثرت.",
            BusinessArea.Accounting when tab == LedgerTab => "اختار حساب واضغط «عرض» لمراجعة حركته ورصيده خلال الفترة.",
            BusinessArea.Accounting when tab == TrialTab => "قارن إجماليات المدين والدائن. اختار حساب عشان تفتح حركته في دفتر الأستاذ.",
            BusinessArea.Cash when tab == CashCountsTab => "قارن الرصيد المسجّل بالكاش المعدود. المدير يقدر يعتمد تسوية أحدث جرد.",
            _ => "",
        };
        SectionGuide.Visibility = Visible(SectionGuide.Text.Length > 0);
        // Dashboard sizing depends on the area, so it runs after each layout change as well as on
        // resize.
        ArrangeDashboard();
    }

    /// <summary>Loads summary, trend and rows for the selected area.</summary>
    private async Task Refresh()
    {
        // Leaving the method here keeps a hidden or unauthorised view from querying the database.
        if (!CanUseArea) return;
        // Claims this load's generation before any await, so any later Refresh call makes this one
        // stale.
        int request = ++generation;
        Layout();
        Empty.Visibility = Notice.Visibility = Visibility.Collapsed;
        Metrics.ItemsSource = null;
        Metrics.Visibility = Visibility.Collapsed;
        TrendBars.ItemsSource = null;
        Table.ItemsSource = null;
        Table.Columns.Clear();
        Back.IsEnabled = Next.IsEnabled = DetailAction.IsEnabled = PayAction.IsEnabled
            = BarcodeAction.IsEnabled = false;
        SetFeedback("جاري تحميل البيانات…");

        // All filter state is copied into locals before the background task starts, so the query
        // uses one consistent set of values even if the fields change while it runs.
        BusinessArea mode = area;
        int section = tab;
        int currentPage = page;
        DateOnly from = start;
        DateOnly to = end;
        string supplierSearch = supplierQuery;
        int account = activeAccount;
        string search = journalQuery;
        string source = journalSource;
        // Period totals are skipped for the Cash area, employees, the employee sales report and
        // every accounting tab except profit. The profit tab needs them, which is why LoadDisplay
        // can use totals! there.
        bool loadTotals = mode != BusinessArea.Cash && !EmployeesMode && !EmployeeReport
            && (!AccountingMode || section == ProfitTab);
        try
        {
            (BusinessSummary? totals, long balance, Display display, TrendBar[] trend) = await Task.Run(() =>
            {
                // Totals are queried first because the accounting profit display is built from
                // them inside the same task.
                BusinessSummary? totals = loadTotals ? db.BusinessTotals(from, to) : null;
                // The drawer balance is read only for the Cash area, and the seven-day trend only
                // for Home; other areas get zero and an empty array.
                return (totals, mode == BusinessArea.Cash ? db.CashBalance() : 0L,
                    LoadDisplay(mode, section, currentPage, from, to, supplierSearch, account, search, source, totals),
                    mode == BusinessArea.Home ? BuildTrend(from, to) : Array.Empty<TrendBar>());
            });
            // A newer Refresh has started since this one began, so this result is dropped to avoid
            // overwriting fresher data.
            if (request != generation) return;

            foreach ((string header, int index) in display.Headers.Select((header, index) => (header, index)))
            {
                // Each column binds to one position of Row.Cells, so header order must match the
                // order in which the row mappers fill their cells.
                Binding binding = new($"Cells[{index}]");
                Style cellStyle = new(typeof(TextBlock));
                cellStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty,
                    VerticalAlignment.Center));
                cellStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                cellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding($"Cells[{index}]")));
                // Dates, supplier invoice numbers and barcodes are shown left-to-right but
                // right-aligned, so their characters keep their order inside the right-to-left
                // grid.
                bool logical = header is "التاريخ" or "التاريخ والوقت" or "تاريخ التوريد"
                    or "رقم فاتورة المورد" or "الباركود";
                if (logical)
                {
                    cellStyle.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
                    cellStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                }
                // Columns start with star widths from ColumnWeight; only Accounting and Cash get
                // header-specific minimums, which FitTableColumns then turns into fixed widths.
                Table.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    Binding = binding,
                    ElementStyle = cellStyle,
                    Width = new DataGridLength(ColumnWeight(header), DataGridLengthUnitType.Star),
                    MinWidth = (AccountingMode || area == BusinessArea.Cash) ? ColumnMinimum(header) : 62,
                });
            }
            // Columns were just added, so widths are fitted before the rows arrive.
            FitTableColumns();
            Table.ItemsSource = display.Rows;
            // Card source priority: a summary built by the display itself (profit, ledger, trial),
            // then the area's period totals, then, for the Cash area, a single drawer-balance
            // card.
            if (display.Summary is not null)
                Metrics.ItemsSource = display.Summary;
            else if (totals is not null)
                Metrics.ItemsSource = Cards(totals);
            else if (mode == BusinessArea.Cash)
                Metrics.ItemsSource = new[]
                {
                    new Metric("رصيد الخزنة الحالي", Amount(balance), "من الحركات المسجّلة",
                        Icon("CashIcon"), true, balance < 0),
                };
            Metrics.Visibility = Visible(Metrics.ItemsSource is not null);
            // A single card is pinned to the left at 265 wide rather than stretched across the
            // whole row.
            Metrics.HorizontalAlignment = Metrics.Items.Count == 1 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            Metrics.MinWidth = Metrics.Items.Count == 1 ? 265 : 0;
            TrendBars.ItemsSource = trend;
            TrendRange.Text = $"آخر {trend.Length} أيام من الفترة المختارة";
            // Max is only called on a non-empty trend, because Max on an empty sequence throws.
            TrendPeak.Text = trend.Length == 0 ? "" : $"أعلى مبيعات في يوم · {Amount(trend.Max(bar => bar.Sales))}";
            // Back follows the captured page and Next the More flag of the loaded page, so paging
            // never runs past the data the query reported.
            Back.IsEnabled = currentPage > 0;
            Next.IsEnabled = display.More;
            bool empty = display.Rows.Count == 0;
            EmptyText.Text = SuppliersMode ? "مفيش موردين مطابقين للبحث." : JournalMode ? "مفيش قيود مطابقة للفترة والبحث."
                : LedgerMode ? "مفيش حركات للحساب في الفترة دي."
                : CashCountsMode ? "مفيش جرد محفوظ في الفترة دي. استخدم «جرد الخزنة» للبدء."
                : "مفيش بيانات للفترة المختارة.";
            if (EmployeesMode) EmptyText.Text = "لسه مفيش موظفين مسجّلين.";
            if (StockMode) EmptyText.Text = "أضف أصناف من شاشة المخزون عشان تظهر هنا.";
            Empty.Visibility = Visible(empty);
            // The page number is shown only while paging buttons are visible; unpaged views show
            // just the row count, and an empty result clears the message in favour of the empty
            // panel.
            SetFeedback(empty ? ""
                : Back.Visibility == Visibility.Visible ? $"صفحة {currentPage + 1} · {display.Rows.Count} سجل"
                : $"{display.Rows.Count} سجل");
            // The estimated-profit notice applies wherever profit figures are shown: Home,
            // Accounting, and the first Reports tab (ProfitTab is 0, the sales report).
            if ((area is BusinessArea.Home or BusinessArea.Accounting || (area == BusinessArea.Reports
                && tab == ProfitTab))
                && totals?.UnpricedUnits > 0)
                ShowNotice($"صافي الربح تقديري. {totals.UnpricedUnits} وحدة مباعة أو مسوّاة خلال الفترة تكلفتها غير مسجلة.");
            if (StockMode && totals?.UnpricedStock > 0)
                ShowNotice($"{totals.UnpricedStock} وحدة بلا تكلفة. استخدم «تقييم الرصيد» من شاشة المخزون.");
        }
        catch (Exception error)
        {
            // Errors from a stale request are swallowed so they cannot replace the feedback of the
            // load that superseded it.
            if (request == generation) SetFeedback(App.Describe(error), true);
        }
    }

    /// <summary>
    /// Runs inside Refresh's background task and maps the area and tab to a query plus a column
    /// list and row mapper. Each Row keeps the source object as Key where a detail action exists
    /// (purchases, suppliers, counts, journal entries, employees); cash ledger and report rows
    /// carry a null key. Reports cast the tab index to ReportKind, so report tab order must match
    /// that enum's values. Cash counts show settled when a settlement entry exists, matched when
    /// the difference is zero, awaiting the manager when the count can be settled, otherwise a new
    /// count is needed.
    /// </summary>
    private Display LoadDisplay(BusinessArea mode, int section, int index, DateOnly from, DateOnly to,
        string filter, int account, string search, string source, BusinessSummary? totals) => (mode, section) switch
    {
        (BusinessArea.Purchases, 0) => Project(db.Purchases(from, to, index), ["رقم", "تاريخ التوريد", "المورد",
            "رقم فاتورة المورد", "الدفع", "الإجمالي"], item => new Row(item, item.Number.ToString(),
            DisplayDay(item.Day), item.Supplier, item.Reference.Length == 0 ? "—" : item.Reference,
            Method(item.Method), Amount(item.Total))),
        (BusinessArea.Purchases, 1) => Project(db.Suppliers(filter, index), ["المورد", "الهاتف", "المستحق الآن"],
            item => new Row(item, item.Name, item.Phone.Length == 0 ? "—" : item.Phone, Amount(item.Due))),
        (BusinessArea.Cash, CashCountsTab) => Project(db.CashCounts(from, to, index),
            ["التاريخ والوقت", "المستخدم", "المسجّل", "المعدود", "الفرق", "حالة التسوية"], item => new Row(item,
            item.CountedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture), item.CountedBy,
            Amount(item.Expected), Amount(item.Counted), BusinessDialogs.CashDifference(item.Difference),
            item.SettlementEntry is not null ? "تمت التسوية"
            : item.Difference == 0 ? "مطابق" : item.CanSettle ? "بانتظار المدير" : "يلزم جرد جديد")),
        (BusinessArea.Cash, _) => Project(db.Ledger(Accounts.Cash, from, to, index),
            ["رقم", "التاريخ", "البيان", "داخل الخزنة", "خارج الخزنة", "الرصيد"], item => new Row(null,
            item.Entry.ToString(), DisplayDay(item.Day), item.Memo, item.Debit == 0 ? "—" : Amount(item.Debit),
            item.Credit == 0 ? "—" : Amount(item.Credit), Amount(item.Balance))),
        (BusinessArea.Accounting, ProfitTab) => Profit(totals!),
        (BusinessArea.Accounting, JournalTab) => Project(db.Journal(from, to, index, search, source),
            ["رقم القيد", "التاريخ", "البيان", "المصدر", "إجمالي المدين"], item => new Row(item,
            item.Id.ToString(), DisplayDay(item.Day), item.Memo, Source(item.Source), Amount(item.Total))),
        (BusinessArea.Accounting, LedgerTab) => Ledger(account, from, to, index),
        (BusinessArea.Accounting, TrialTab) => Trial(from, to),
        (BusinessArea.Employees, _) => Project(db.Employees(index), ["رقم", "الموظف", "الباركود", "الحالة",
            "دخول الطوارئ"], item => new Row(item, item.Id.ToString(CultureInfo.InvariantCulture), item.Name,
            item.Barcode, item.Active ? "نشط" : "موقوف",
            item.Active && item.HasEmergencyPassword ? "مفعّل" : "غير مفعّل")),
        (BusinessArea.Reports, _) => Report((ReportKind)section, from, to, index),
        _ => Report(ReportKind.Sales, from, to, index),
    };

    /// <summary>
    /// Builds the Home chart from the first page of the daily sales report, keyed by its yyyy-MM-dd
    /// labels.
    /// </summary>
    private TrendBar[] BuildTrend(DateOnly from, DateOnly to)
    {
        // Covers at most the last seven days of the period. For example, if the period runs from
        // the 1st to the 20th, first becomes the 14th and seven bars are drawn; a three-day period
        // gives three bars.
        DateOnly first = DateOnly.FromDayNumber(Math.Max(from.DayNumber, to.DayNumber - 6));
        var values = db.Report(ReportKind.Sales, first, to, 0).Rows.ToDictionary(row => row.Label, row => row.Amount);
        // The floor of 1 keeps the height division defined when every day has zero sales.
        long max = Math.Max(1, values.Values.DefaultIfEmpty(0).Max());
        return Enumerable.Range(0, to.DayNumber - first.DayNumber + 1).Select(offset =>
        {
            DateOnly day = first.AddDays(offset);
            // Days missing from the report get a zero bar, so the chart has one bar per calendar
            // day with no gaps.
            long sales = values.TryGetValue(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), out long value)
                ? value : 0;
            return new TrendBar(day.ToString("dd/MM", CultureInfo.InvariantCulture),
                $"{day:dd/MM} · {Amount(sales)}", 96.0 * sales / max, sales);
        }).ToArray();
    }

    /// <summary>
    /// Builds the accounting profit tab entirely from the period totals; its only card replaces the
    /// usual period cards.
    /// </summary>
    private Display Profit(BusinessSummary totals)
    {
        long net = totals.KnownProfit;
        // The card shows the absolute value and flips the heading to loss and the Negative flag
        // when net is below zero; unpriced units mark the figure as estimated.
        string heading = net < 0 ? "صافي الخسارة" : "صافي الربح";
        if (totals.UnpricedUnits > 0) heading += " التقديري";
        (string item, string value)[] lines =
        [
            ("المبيعات", Amount(totals.SalesRevenue)), ("الإيرادات الأخرى", Amount(totals.OtherIncome)),
            ("تكلفة البضاعة المباعة", Amount(totals.KnownCost)), ("المصروفات", Amount(totals.Expenses)),
        ];
        return new Display(["البند", "المبلغ", "يشمل"], [.. lines.Select((line, index) => new Row(null, line.item,
            line.value, index switch
            {
                0 => totals.SalesCount + " فاتورة بيع",
                1 => "زي باقي تركه العملاء وزيادات الجرد",
                2 => "التكلفة المسجّلة للأصناف اللي اتباعت",
                _ => "التشغيل وعجز الخزنة وتسويات المخزون"
            }))], Summary: [new Metric(heading, Amount(Math.Abs(net)),
                "خلال الفترة المختارة", Icon("TrendIcon"), true, net < 0)]);
    }

    /// <summary>
    /// Shows one account's paged movements and adds opening and closing balance cards from the
    /// account's period totals.
    /// </summary>
    private Display Ledger(int account, DateOnly from, DateOnly to, int index)
    {
        TrialLine total = db.AccountPeriod(account, from, to);
        return Project(db.Ledger(account, from, to, index),
            ["قيد", "التاريخ", "البيان", "مدين", "دائن", "الرصيد بعد الحركة"], LedgerRow) with
        {
            Summary =
            [
                new("رصيد أول الفترة", AccountBalance(total.Opening), $"قبل {from:dd/MM/yyyy}",
                    Icon("LedgerIcon")),
                new("رصيد آخر الفترة", AccountBalance(total.Closing), $"حتى {to:dd/MM/yyyy}",
                    Icon("LedgerIcon"), true),
            ],
        };
    }

    /// <summary>
    /// Loads the unpaged trial balance, which leaves More false, so Next stays disabled.
    /// </summary>
    private Display Trial(DateOnly from, DateOnly to)
    {
        IReadOnlyList<TrialLine> lines = db.TrialBalance(from, to);
        long debit = lines.Sum(item => item.Debit);
        long credit = lines.Sum(item => item.Credit);
        // Balanced requires equal debit and credit movement, and also that signed opening and
        // closing balances each sum to zero across all accounts.
        bool balanced = debit == credit && lines.Sum(item => item.Opening) == 0
            && lines.Sum(item => item.Closing) == 0;
        return new Display(
            ["الحساب", "رصيد أول الفترة", "حركة مدين", "حركة دائن", "رصيد آخر الفترة"],
            [.. lines.Select(item => new Row(item.Account, $"{item.Account.Code} · {item.Account.Name}",
                Balance(item.Opening), Amount(item.Debit), Amount(item.Credit), Balance(item.Closing)))],
            Summary:
            [
                new("حركة مدين", Amount(debit), "إجمالي الفترة", Icon("LedgerIcon")),
                new("حركة دائن", Amount(credit), "إجمالي الفترة", Icon("LedgerIcon")),
                new("حالة الميزان", balanced ? "متوازن" : "غير متوازن", "الأرصدة والحركات",
                    Icon("InfoIcon"), true, !balanced),
            ]);
    }

    /// <summary>Shows chart and table on wider screens.</summary>
    private void ArrangeDashboard(object sender, SizeChangedEventArgs e) => ArrangeDashboard();

    /// <summary>
    /// Also called from Layout; ChartColumn is null before the XAML has been loaded, so the method
    /// exits then.
    /// </summary>
    private void ArrangeDashboard()
    {
        if (ChartColumn is null) return;
        // The chart column appears only on Home at 840 pixels or wider, at 32% of the width capped
        // at 320; at 900 wide it is 288.
        bool visible = area == BusinessArea.Home && ActualWidth >= 840;
        ChartColumn.Width = new GridLength(visible ? Math.Min(320, ActualWidth * .32) : 0);
        TrendPanel.Visibility = Visible(visible);
        // Below 500 pixels of height, the header, cards and grid rows shrink and the description
        // is hidden.
        bool compact = ActualHeight < 500;
        Header.Padding = compact ? new Thickness(14, 7, 14, 7) : new Thickness(16, 12, 16, 12);
        Description.Visibility = Visible(!compact);
        Metrics.Tag = compact ? "Compact" : "Regular";
        Metrics.Margin = compact ? new Thickness(0, 4, 0, 1) : new Thickness(0, 10, 0, 4);
        Table.RowHeight = compact ? 34 : 39;
        Table.ColumnHeaderHeight = compact ? 32 : 38;
        bool narrowLedger = AccountingMode && ActualWidth < 760;
        LedgerAccount.Width = narrowLedger ? 152 : 210;
    }

    /// <summary>Refits columns whenever the table width changes.</summary>
    private void ResizeTable(object sender, SizeChangedEventArgs e)
    {
        // Height-only changes leave column widths as they are.
        if (e.WidthChanged) FitTableColumns();
    }

    /// <summary>Fills the wider workspace without overriding the designed column proportions.</summary>
    private void FitTableColumns()
    {
        // Applies only where Refresh set header-based minimums (Accounting and Cash); other areas
        // keep their star widths.
        if ((!AccountingMode && area != BusinessArea.Cash) || Table.ActualWidth <= 0 || Table.Columns.Count == 0)
            return;
        // Extra is the width left after the vertical scroll bar, a 3 pixel margin and all column
        // minimums; when negative it is treated as zero, so each column stays at its minimum.
        double extra = Table.ActualWidth - SystemParameters.VerticalScrollBarWidth - 3
            - Table.Columns.Sum(column => column.MinWidth);
        // Extra is shared in proportion to ColumnWeight and floored. For example, with minimums
        // 100 and 146, weights 1.2 and 2.05, and 334 pixels of extra, the columns get 223 and 356.
        double extraWeight = Table.Columns.Sum(column => ColumnWeight((string)column.Header));
        foreach (DataGridColumn column in Table.Columns)
            column.Width = new DataGridLength(column.MinWidth
                + Math.Floor(Math.Max(0, extra) * ColumnWeight((string)column.Header) / extraWeight));
    }

    /// <summary>Relative reading width for an accounting grid column.</summary>
    private static double ColumnWeight(string header) => header switch
    {
        "رقم" or "قيد" or "رقم القيد" => .55,
        "التاريخ والوقت" or "حالة التسوية" => 1.55,
        "البيان" or "الحساب" or "المورد" or "الموظف" or "الصنف" or "البند" => 2.05,
        "يشمل" => 2.4,
        "المصدر" or "الدفع" or "الفواتير" or "الحركات" => .8,
        _ => 1.2,
    };

    /// <summary>Minimum readable width that keeps a wider table contained.</summary>
    private static double ColumnMinimum(string header) => header switch
    {
        "التاريخ والوقت" => 143,
        "التاريخ" => 100,
        "البيان" or "الحساب" or "البند" or "يشمل" => 146,
        "الفرق" or "حالة التسوية" or "إجمالي المدين" => 115,
        "المصدر" or "حركة مدين" or "حركة دائن" or "رصيد أول الفترة" or "رصيد آخر الفترة" or "الرصيد بعد الحركة" => 105,
        "المسجّل" or "المعدود" or "المستخدم" or "داخل الخزنة" or "خارج الخزنة" => 92,
        "رقم القيد" => 75,
        _ => 62,
    };

    /// <summary>
    /// Reads one page of the chosen report; the same ReportRow fields mean different things per
    /// kind, which each mapper below decodes.
    /// </summary>
    private Display Report(ReportKind kind, DateOnly from, DateOnly to, int index)
    {
        BusinessPage<ReportRow> page = db.Report(kind, from, to, index);
        // For sales, Extra is the cash part and Amount minus Extra the card part; for purchases,
        // Extra is the deferred part; for cash movement, Amount is in, Extra is out, and their
        // difference is net; for stock, Count is the quantity, Amount the known value and Extra
        // the unpriced units.
        return kind switch
        {
            ReportKind.Sales => Project(page, ["التاريخ", "الفواتير", "كاش", "فيزا", "إجمالي المبيعات"], item => new Row(null,
                DisplayDay(item.Label), item.Count.ToString(), Amount(item.Extra), Amount(item.Amount - item.Extra), Amount(item.Amount))),
            ReportKind.EmployeeSales => Project(page, ["الموظف", "رقم الموظف", "الفواتير", "كاش", "فيزا", "الإجمالي"],
                item => new Row(null, item.Label, item.Detail.Length == 0 ? "—" : item.Detail, item.Count.ToString(),
                    Amount(item.Extra), Amount(item.Amount - item.Extra), Amount(item.Amount))),
            ReportKind.Stock => Project(page, ["الصنف", "الفئة", "الرصيد", "القيمة المعروفة", "وحدات بلا تكلفة"], item => new Row(null,
                item.Label, item.Detail, item.Count.ToString(), Amount(item.Amount), item.Extra.ToString())),
            ReportKind.Purchases => Project(page, ["التاريخ", "الفواتير", "مدفوع عند الشراء", "آجل عند الشراء", "إجمالي المشتريات"], item => new Row(null,
                DisplayDay(item.Label), item.Count.ToString(), Amount(item.Amount - item.Extra), Amount(item.Extra), Amount(item.Amount))),
            _ => Project(page, ["التاريخ", "الحركات", "داخل", "خارج", "الصافي"], item => new Row(null,
                DisplayDay(item.Label), item.Count.ToString(), Amount(item.Amount), Amount(item.Extra),
                Amount(item.Amount - item.Extra))),
        };
    }

    /// <summary>
    /// Used only when the display brought no summary of its own, so the accounting profit tab never
    /// gets here.
    /// </summary>
    private Metric[] Cards(BusinessSummary total)
    {
        string heading = total.UnpricedUnits == 0 ? "صافي الربح" : "صافي تقديري";
        // The Reports tab 3 cards cover cash movement and tab 2 cover purchases; the fallback
        // covers the sales report, since the employee report loads no totals.
        return area switch
        {
            BusinessArea.Home =>
            [
                new("الإيرادات", Amount(total.Revenue), "المبيعات والإيرادات الأخرى", Icon("CashIcon")),
                new("تكلفة المبيعات", Amount(total.KnownCost), "بالتكلفة المسجّلة", Icon("BoxIcon")),
                new("المصروفات", Amount(total.Expenses), "تشغيل وتسويات مخزون", Icon("ReceiptIcon")),
                new(heading, Amount(total.KnownProfit), "إيرادات − تكلفة − مصروفات", Icon("TrendIcon"),
                    true, total.KnownProfit < 0),
            ],
            BusinessArea.Purchases =>
            [
                new("المشتريات", Amount(total.Purchases), "خلال الفترة", Icon("ReceiveIcon")),
                new("مستحقات الموردين", Amount(total.SupplierDue), "الرصيد الحالي", Icon("LedgerIcon"), true),
                new("قيمة المخزون", Amount(total.StockValue), "بالتكلفة المسجّلة", Icon("BoxIcon")),
            ],
            BusinessArea.Reports when StockMode =>
            [
                new("قيمة المخزون", Amount(total.StockValue), "بالتكلفة المسجّلة", Icon("BoxIcon")),
                new("وحدات بلا تكلفة", total.UnpricedStock.ToString(), "الرصيد الحالي", Icon("InfoIcon")),
            ],
            BusinessArea.Reports when tab == 3 =>
            [
                new("داخل", Amount(total.CashIn), "الخزنة والبنك", Icon("ReceiveIcon")),
                new("خارج", Amount(total.CashOut), "الخزنة والبنك", Icon("CashIcon")),
                new("صافي الحركة", Amount(total.CashIn - total.CashOut), "خلال الفترة", Icon("TrendIcon"),
                    true, total.CashIn < total.CashOut),
            ],
            BusinessArea.Reports when tab == 2 =>
            [
                new("المشتريات", Amount(total.Purchases), "خلال الفترة", Icon("ReceiveIcon")),
                new("مستحقات الموردين", Amount(total.SupplierDue), "الرصيد الحالي", Icon("LedgerIcon")),
            ],
            _ =>
            [
                new("فواتير البيع", total.SalesCount.ToString(), "خلال الفترة", Icon("ReceiptIcon")),
                new("إجمالي الإيرادات", Amount(total.Revenue), "يشمل الإيرادات الأخرى", Icon("CashIcon")),
                new(heading, Amount(total.KnownProfit), "خلال الفترة", Icon("TrendIcon"),
                    true, total.KnownProfit < 0),
            ],
        };
    }

    /// <summary>Validates period inputs only for the queries that use them.</summary>
    private bool ApplyCurrentFilters()
    {
        // Suppliers, stock and employees ignore the period, so their views skip date validation
        // and keep the previous start and end.
        if (!SuppliersMode && !StockMode && !EmployeesMode)
        {
            // Both dates must be set and the start must not fall after the end; on failure the
            // fields, including page, stay unchanged and false is returned.
            if (From.SelectedDate is not DateTime startDate || To.SelectedDate is not DateTime endDate
                || startDate.Date > endDate.Date)
            {
                SetFeedback("اختار فترة صحيحة من تاريخ البداية لتاريخ النهاية.", true);
                return false;
            }
            start = DateOnly.FromDateTime(startDate);
            end = DateOnly.FromDateTime(endDate);
        }
        // Search texts, source and account are copied on every successful apply, even in views
        // that do not use them.
        supplierQuery = SupplierSearch.Text;
        journalQuery = JournalSearch.Text;
        journalSource = (JournalSource.SelectedItem as SourceChoice)?.Code ?? "";
        if (LedgerAccount.SelectedItem is Account selectedAccount) activeAccount = selectedAccount.Code;
        // Any applied filter change restarts paging from the first page.
        page = 0;
        return true;
    }

    /// <summary>
    /// Tab buttons carry their index in Tag; clicking the current tab does nothing.
    /// </summary>
    private async void ChangeTab(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int index } || index == tab) return;
        int previous = tab;
        tab = index;
        // If the new tab's period inputs are invalid, the previous tab is restored so the tab
        // index matches what is still on screen.
        if (ApplyCurrentFilters()) await Refresh();
        else tab = previous;
    }

    /// <summary>
    /// Loads only when the current inputs pass validation; otherwise ApplyCurrentFilters has
    /// already shown the error.
    /// </summary>
    private async void ApplyFilters(object sender, RoutedEventArgs e)
    {
        if (ApplyCurrentFilters()) await Refresh();
    }

    /// <summary>Applies a period preset while preserving the custom range editor.</summary>
    private async void ChangePeriod(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made in code by Open and any change made outside Accounting.
        if (updatingPeriod || !AccountingMode || !CanUseArea) return;
        // The custom preset loads nothing; it re-runs Layout to show the date pickers and the
        // apply button, and waits for the user to apply.
        if (PeriodPreset.SelectedIndex == 2)
        {
            Layout();
            From.Focus();
            return;
        }
        DateTime now = DateTime.Today;
        // Preset 0 sets the range to today only; the other remaining preset starts on the first of
        // the month, and both end today.
        From.SelectedDate = PeriodPreset.SelectedIndex == 0 ? now : new DateTime(now.Year, now.Month, 1);
        To.SelectedDate = now;
        if (ApplyCurrentFilters()) await Refresh();
    }

    /// <summary>Applies keyboard Enter in the page search box.</summary>
    private void FilterOnEnter(object sender, KeyEventArgs e)
    {
        // Handling the key stops it from reaching other controls before the filters are applied as
        // if the apply button was clicked.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ApplyFilters(sender, e);
        }
    }

    private async void PreviousPage(object sender, RoutedEventArgs e)
    {
        // Also checks the button state, so a page change cannot run while Refresh has disabled
        // paging.
        if (page <= 0 || !Back.IsEnabled) return;
        --page;
        await Refresh();
    }

    private async void NextPage(object sender, RoutedEventArgs e)
    {
        // Next is enabled only when the last load reported more rows.
        if (!Next.IsEnabled) return;
        ++page;
        await Refresh();
    }

    private async void RunPrimary(object sender, RoutedEventArgs e)
    {
        if (!CanUseArea) return;
        // On Home the primary action only raises CashierRequested for a session with cashier
        // access; the host decides what to open.
        if (area == BusinessArea.Home)
        {
            if (session.CanAccess(ShopSection.Cashier)) CashierRequested?.Invoke();
            return;
        }
        // Cash and Employees route to their own helpers, which reload on their own terms.
        if (area == BusinessArea.Cash)
        {
            await CountCash();
            return;
        }
        if (EmployeesMode)
        {
            await EditEmployee(null);
            return;
        }
        Window? owner = Window.GetWindow(this);
        // The selected supplier, if any, is passed to the purchase dialog; rows in other tabs have
        // keys of other types, so this is null there.
        Supplier? row = (Table.SelectedItem as Row)?.Key as Supplier;
        // Purchases open a receipt dialog and Accounting opens AddJournal with false; any other
        // area counts as unchanged.
        bool changed = area == BusinessArea.Purchases
            ? BusinessDialogs.Receive(owner, db, session, row)
            : area == BusinessArea.Accounting && BusinessDialogs.AddJournal(owner, db, false);
        if (changed)
        {
            page = 0;
            await Refresh();
            SetFeedback(area == BusinessArea.Purchases ? "تم استلام البضاعة وترحيل الفاتورة." : "تم ترحيل القيد المتوازن.");
        }
    }

    private async void RunSecondary(object sender, RoutedEventArgs e)
    {
        // On Home the secondary action starts a purchase receipt, so it needs purchase access.
        if (!CanUseArea || area == BusinessArea.Home && !session.CanAccess(ShopSection.Purchases)) return;
        if (area == BusinessArea.Cash)
        {
            await RecordCashMovement(CashMovement.Deposit);
            return;
        }
        Window? owner = Window.GetWindow(this);
        bool recorded = area switch
        {
            BusinessArea.Home => BusinessDialogs.Receive(owner, db, session),
            BusinessArea.Purchases => BusinessDialogs.AddSupplier(owner, db),
            BusinessArea.Accounting => BusinessDialogs.AddJournal(owner, db, true),
            _ => false,
        };
        if (!recorded) return;
        // After adding a supplier the view moves to the suppliers tab with an empty search, so the
        // new supplier is listed.
        if (area == BusinessArea.Purchases)
        {
            tab = 1;
            SupplierSearch.Clear();
            ApplyCurrentFilters();
        }
        await Refresh();
        SetFeedback("تم التسجيل.");
    }

    /// <summary>Records a manual cash withdrawal by the owner.</summary>
    private async void RunWithdrawal(object sender, RoutedEventArgs e)
    {
        // Shares RecordCashMovement with the deposit action, differing only in the movement kind.
        if (CanUseArea && area == BusinessArea.Cash) await RecordCashMovement(CashMovement.Withdrawal);
    }

    /// <summary>Records and immediately shows a physical cash count.</summary>
    private async Task CountCash()
    {
        // Keeps the session that started the count, so a change of session during the await can be
        // detected below.
        ShopSession counter = session;
        // Disabled during the snapshot load so a second click cannot start another count; finally
        // turns it back on even after errors.
        PrimaryAction.IsEnabled = false;
        try
        {
            // The snapshot is read off the UI thread and handed to the count dialog.
            CashCountSnapshot preparation = await Task.Run(db.CashSnapshot);
            // After the await the user might have left the Cash area or the session might have
            // been replaced, so the dialog opens only if both still match.
            if (area == BusinessArea.Cash && CanUseArea && ReferenceEquals(session, counter)
                && BusinessDialogs.RecordCashCount(Window.GetWindow(this), db, counter, preparation))
            {
                tab = CashCountsTab;
                // Switches to the counts tab and makes sure today falls inside the period before
                // reloading, so the saved count is listed.
                ShowCurrentCashPeriod();
                await Refresh();
                SetFeedback("تم حفظ نتيجة الجرد.");
            }
        }
        catch (Exception error) { SetFeedback(App.Describe(error), true); }
        finally { PrimaryAction.IsEnabled = true; }
    }

    /// <summary>Saves and shows one drawer movement.</summary>
    private async Task RecordCashMovement(CashMovement movement)
    {
        // A cancelled dialog changes nothing; otherwise the view switches to the drawer movement
        // tab and shows the period that includes today.
        if (!BusinessDialogs.RecordCashMovement(Window.GetWindow(this), db, movement)) return;
        tab = 0;
        ShowCurrentCashPeriod();
        await Refresh();
        SetFeedback(movement == CashMovement.Deposit ? "تم تسجيل الإيداع." : "تم تسجيل السحب.");
    }

    /// <summary>Widens the selected period so that today's cash records are shown.</summary>
    private void ShowCurrentCashPeriod()
    {
        // Compares today with the applied start and end rather than with the pickers.
        DateTime now = DateTime.Today;
        DateOnly today = DateOnly.FromDateTime(now);
        // When today falls outside the range, the pickers are reset to the first of this month
        // through today.
        if (today < start || today > end)
        {
            From.SelectedDate = new DateTime(now.Year, now.Month, 1);
            To.SelectedDate = now;
        }
        // Invalid picker values fall back to the month-to-date period, so a valid period is
        // applied before the caller's Refresh.
        if (!ApplyCurrentFilters())
        {
            From.SelectedDate = new DateTime(now.Year, now.Month, 1);
            To.SelectedDate = now;
            ApplyCurrentFilters();
        }
    }

    /// <summary>Records a payment to the selected supplier.</summary>
    private async void PaySupplier(object sender, RoutedEventArgs e)
    {
        // Only a supplier row in the suppliers tab can be paid; PayAction is also enabled only
        // when that supplier owes something.
        if (!CanUseArea || !SuppliersMode || (Table.SelectedItem as Row)?.Key is not Supplier supplier) return;
        if (!BusinessDialogs.PaySupplier(Window.GetWindow(this), db, supplier)) return;
        await Refresh();
        SetFeedback("تم تسجيل السداد وتحديث رصيد المورد.");
    }

    private void SelectedRow(object sender, SelectionChangedEventArgs e)
    {
        object? key = (Table.SelectedItem as Row)?.Key;
        // Rows whose Key is one of these types open a detail; the key's type also decides what
        // ShowDetails opens.
        DetailAction.IsEnabled = key is Supplier or Purchase or JournalEntry or Employee or LedgerLine or Account or CashCount;
        BarcodeAction.IsEnabled = key is Employee;
        // A supplier with zero or negative due cannot be paid from here.
        PayAction.IsEnabled = key is Supplier supplier && supplier.Due > 0;
    }

    private void RowDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double clicks inside a grid row open details; clicks on headers or empty space fall
        // through the container lookup.
        if (e.OriginalSource is not DependencyObject element ||
            ItemsControl.ContainerFromElement(Table, element) is not DataGridRow) return;
        ShowDetails(sender, e);
    }

    private async void ShowDetails(object sender, RoutedEventArgs e)
    {
        // Rows without a key, such as report lines, open nothing.
        if (!CanUseArea || (Table.SelectedItem as Row)?.Key is not { } key) return;
        Window? owner = Window.GetWindow(this);
        try
        {
            switch (key)
            {
                case Employee employee:
                    await EditEmployee(employee);
                    break;
                case Supplier supplierRow:
                    await SupplierStatement(owner!, supplierRow);
                    break;
                case Purchase purchase:
                    // Purchase lines are loaded off the UI thread before the invoice dialog is
                    // built.
                    IReadOnlyList<PurchaseLine> lines = await Task.Run(() => db.PurchaseLines(purchase.Number));
                    BusinessForm invoice = new($"فاتورة مشتريات #{purchase.Number}", 700, "ReceiptIcon")
                    {
                        Owner = owner,
                    };
                    // The header hint shows the stored day as is, without DisplayDay.
                    invoice.Hint(purchase.Supplier + " · " + purchase.Day + " · " + Method(purchase.Method));
                    if (purchase.Reference.Length > 0) invoice.Hint("رقم فاتورة المورد " + purchase.Reference);
                    invoice.Add(BusinessForm.Table(lines.Select(line => new
                        {
                            line.Name,
                            line.Quantity,
                            Pallets = line.Pallets > 0 ? $"{line.Pallets} × {line.CasesPerPallet} كرتونة" : "—",
                            Cartons = line.Carton is { } carton ? $"{carton.Count} × {carton.UnitsPerPack}" : "—",
                            CartonPrice = line.Carton is { } purchaseCarton ? Money.Format(purchaseCarton.Price) : "—",
                            Cost = BusinessDialogs.PurchasePieceCost(line.UnitCost, line.Carton),
                            Total = Money.Format(line.Total),
                        }).ToArray(),
                        ("الصنف", "Name", 2),
                        ("وحدات البيع", "Quantity", .65),
                        ("بالتات × كراتين", "Pallets", 1.1),
                        ("إجمالي كراتين × وحدات", "Cartons", 1.1),
                        ("سعر الكرتونة", "CartonPrice", 1.2),
                        ("تكلفة القطعة", "Cost", 1.2),
                        ("الإجمالي", "Total", 1.1)));
                    invoice.Hint("الإجمالي " + Amount(purchase.Total));
                    // A return is offered only to managers; on success the invoice dialog closes
                    // with a positive result and the screen reloads.
                    if (session.IsManager) invoice.Button("مرتجع المورد", () =>
                    {
                        // A successful return sets DialogResult, which closes the invoice dialog
                        // with true and triggers the reload below.
                        if (BusinessDialogs.ReturnPurchase(owner, db, session, purchase, lines))
                            invoice.DialogResult = true;
                    });
                    invoice.AddClose();
                    // Closing without a return gives no true result, so nothing reloads.
                    if (invoice.ShowDialog() == true)
                    {
                        await Refresh();
                        SetFeedback("تم تسجيل مرتجع المورد.");
                    }
                    break;
                case JournalEntry journal:
                    await ShowJournalEntry(owner!, journal);
                    break;
                case LedgerLine entryLine:
                    // Ledger rows carry only the entry number, so the full entry is read first; a
                    // missing entry throws ShopException, which the catch below shows as feedback.
                    JournalEntry loaded = await Task.Run(() => db.ReadJournalEntry(entryLine.Entry))
                        ?? throw new ShopException("القيد مش موجود.");
                    await ShowJournalEntry(owner!, loaded);
                    break;
                // Trial balance rows carry the account; choosing one selects it in the ledger
                // picker and opens the ledger tab for the same period from page 0.
                case Account account:
                    LedgerAccount.SelectedItem = account;
                    activeAccount = account.Code;
                    tab = LedgerTab;
                    page = 0;
                    await Refresh();
                    break;
                case CashCount count:
                    // The count review dialog decides, from the session, whether a settlement can
                    // be posted; the screen reloads only after a change.
                    if (BusinessDialogs.ReviewCashCount(owner, db, session, count))
                    {
                        await Refresh();
                        SetFeedback("تم ترحيل التسوية وتحديث رصيد الخزنة.");
                    }
                    break;
            }
        }
        catch (Exception error) { SetFeedback(App.Describe(error), true); }
    }

    /// <summary>Shows the actual balanced lines for one journal.</summary>
    private async Task ShowJournalEntry(Window owner, JournalEntry journal)
    {
        // Lines are loaded off the UI thread; account names come from Accounts.All, and First
        // throws if a line's code is not in that list.
        IReadOnlyList<JournalLine> lines = await Task.Run(() => db.JournalDetails(journal.Id));
        BusinessForm sheet = new($"قيد يومية #{journal.Id}", 680, "LedgerIcon") { Owner = owner };
        sheet.Hint(DisplayDay(journal.Day) + " · " + Source(journal.Source));
        sheet.Hint(journal.Memo);
        // Zero debit or credit cells show a dash so each line reads as one side only.
        sheet.Add(BusinessForm.Table(lines.Select(line => new
            {
                Accounts.All.First(account => account.Code == line.Account).Name,
                Debit = line.Debit == 0 ? "—" : Amount(line.Debit),
                Credit = line.Credit == 0 ? "—" : Amount(line.Credit),
            }).ToArray(),
            ("الحساب", "Name", 2.3), ("مدين", "Debit", 1), ("دائن", "Credit", 1)));
        // The debit total is the stored journal total, while the credit total is summed from the
        // loaded lines, so the two can be compared.
        sheet.Hint("إجمالي المدين  " + Amount(journal.Total) + "    ·    إجمالي الدائن  "
            + Amount(lines.Sum(line => line.Credit)));
        sheet.AddClose();
        sheet.ShowDialog();
    }

    /// <summary>Creates or updates the personal barcode of one employee.</summary>
    private async Task EditEmployee(Employee? employee)
    {
        // Only managers in the Employees area may create or edit employees.
        if (!EmployeesMode || !session.IsManager) return;
        Employee? saved = BusinessDialogs.EditEmployee(Window.GetWindow(this), db, session, employee);
        if (saved is null) return;
        // A new employee resets to the first page; an edited one keeps the current page.
        if (employee is null) page = 0;
        await Refresh();
        if (!EmployeesMode) return;
        // After reloading, the saved employee is selected again if it is on the loaded page; the
        // area is checked again because it may change during the await.
        Table.SelectedItem = Table.Items.OfType<Row>().FirstOrDefault(
            row => (row.Key as Employee)?.Id == saved.Id);
        SetFeedback("تم حفظ الموظف.");
    }

    /// <summary>Shows the selected employee barcode card again.</summary>
    private void ShowEmployeeCard(object sender, RoutedEventArgs e)
    {
        // Reprints need a manager and a selected employee row.
        if (!CanUseArea || !EmployeesMode || !session.IsManager || (Table.SelectedItem as Row)?.Key is not Employee employee)
            return;
        try { BarcodeLabels.Show(Window.GetWindow(this), employee.Name, employee.Barcode, false); }
        catch (Exception error) { SetFeedback(App.Describe(error), true); }
    }

    /// <summary>Permission section that guards each business area.</summary>
    private static ShopSection Section(BusinessArea destination) => destination switch
    {
        BusinessArea.Home => ShopSection.Overview,
        BusinessArea.Purchases => ShopSection.Purchases,
        BusinessArea.Accounting => ShopSection.Accounting,
        BusinessArea.Reports => ShopSection.Reports,
        BusinessArea.Cash => ShopSection.Cash,
        BusinessArea.Employees => ShopSection.Employees,
        _ => throw new ArgumentOutOfRangeException(nameof(destination)),
    };

    /// <summary>Shows one supplier movement history.</summary>
    private async Task SupplierStatement(Window owner, Supplier supplier)
    {
        // Builds a paged supplier statement dialog whose state lives in local variables captured
        // by the button handlers.
        BusinessForm dialog = new("كشف حساب " + supplier.Name, 740, "LedgerIcon") { Owner = owner };
        dialog.Hint("المستحق الآن   " + Amount(supplier.Due));
        // The grid binds Cells 1 to 5; Cells[0], the entry number set by SupplierRow, is not
        // shown.
        DataGrid grid = BusinessForm.Table(Array.Empty<Row>(),
            ("التاريخ", "Cells[1]", 1), ("البيان", "Cells[2]", 2), ("مدين", "Cells[3]", 1),
            ("دائن", "Cells[4]", 1), ("المستحق", "Cells[5]", 1));
        dialog.Add(grid);
        // Starts on page 0; previous stays disabled until a later page is loaded.
        int position = 0;
        BusinessPage<LedgerLine> range = await Task.Run(() => db.SupplierLedger(supplier.Id, position));
        grid.ItemsSource = range.Rows.Select(SupplierRow).ToArray();
        WrapPanel controls = new() { Margin = new Thickness(0, 8, 0, 0) };
        Button previous = new() { Content = "السابق", IsEnabled = false, Margin = new Thickness(0, 0, 6, 0) };
        Button next = new() { Content = "التالي", IsEnabled = range.More };
        TextBlock message = new()
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        controls.Children.Add(previous);
        controls.Children.Add(next);
        controls.Children.Add(message);
        dialog.Add(controls);
        dialog.AddClose();
        previous.Click += async (_, _) => await MoveStatement(position - 1);
        next.Click += async (_, _) => await MoveStatement(position + 1);

        // Loads the target page first and only then updates position, so a failed load keeps the
        // old page and writes the error into the message line.
        async Task MoveStatement(int target)
        {
            previous.IsEnabled = next.IsEnabled = false;
            try
            {
                range = await Task.Run(() => db.SupplierLedger(supplier.Id, target));
                position = target;
                grid.ItemsSource = range.Rows.Select(SupplierRow).ToArray();
                message.Text = $"صفحة {position + 1}";
            }
            catch (Exception error) { message.Text = App.Describe(error); }
            finally
            {
                // Both buttons are disabled while loading and re-enabled from the page actually
                // shown.
                previous.IsEnabled = position > 0;
                next.IsEnabled = range.More;
            }
        }

        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds a statement row with a null key and plain amounts, unlike LedgerRow, which keeps the
    /// line as key and uses debit and credit balance labels.
    /// </summary>
    private static Row SupplierRow(LedgerLine item) => new(null, item.Entry.ToString(), DisplayDay(item.Day), item.Memo,
        Amount(item.Debit), Amount(item.Credit), Amount(item.Balance));

    private void ShowNotice(string text)
    {
        NoticeText.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Error messages use the Danger brush and all other messages the Muted brush; an empty text
    /// also clears the tooltip.
    /// </summary>
    private void SetFeedback(string text, bool error = false)
    {
        Feedback.Text = text;
        Feedback.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        Feedback.Foreground = (Brush)FindResource(error ? "Danger" : "Muted");
    }

    private Geometry Icon(string key) => (Geometry)FindResource(key);

    /// <summary>
    /// Highlight marks the emphasised card and Negative flags a value below zero, such as a loss or
    /// an unbalanced trial.
    /// </summary>
    private readonly record struct Metric(string Label, string Value, string Detail,
        Geometry Icon, bool Highlight = false, bool Negative = false);
    private readonly record struct TrendBar(string Day, string Description, double Height, long Sales);
    private readonly record struct TabChoice(int Index, string Label, bool Selected);
    private sealed record SourceChoice(string Code, string Label);

    /// <summary>
    /// Key holds the source object behind the row, or null, and Cells holds the formatted text that
    /// columns bind to by position.
    /// </summary>
    private sealed record Row(object? Key, params string[] Cells);

    /// <summary>
    /// More comes from the query page and enables Next; Summary, when set, replaces the period
    /// cards.
    /// </summary>
    private sealed record Display(string[] Headers, IReadOnlyList<Row> Rows, bool More = false,
        Metric[]? Summary = null);

    private static Row LedgerRow(LedgerLine item) => new(item, item.Entry.ToString(), DisplayDay(item.Day), item.Memo,
        Amount(item.Debit), Amount(item.Credit), Balance(item.Balance));

    /// <summary>
    /// Keeps the page's More flag, so paging follows the query result.
    /// </summary>
    private static Display Project<T>(BusinessPage<T> page, string[] columns, Func<T, Row> map)
        => new(columns, page.Rows.Select(map).ToArray(), page.More);

    /// <summary>
    /// Wraps the formatted amount in left-to-right marks so its digits keep their order next to the
    /// Egyptian pound suffix in right-to-left text.
    /// </summary>
    private static string Amount(long value) => "\u200E" + Money.Format(value) + "\u200E ج.م.";

    /// <summary>
    /// Turns a yyyy-MM-dd string into dd/MM/yyyy and returns any other text unchanged.
    /// </summary>
    private static string DisplayDay(string value) => DateOnly.TryParseExact(value, "yyyy-MM-dd",
        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day)
        ? day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : value;

    /// <summary>
    /// Signed balance: positive is debit and negative is credit, shown as the absolute amount with
    /// its side; for example, -1500 shows the formatted 1500 with the credit word, and zero shows a
    /// dash.
    /// </summary>
    private static string Balance(long value) => value == 0 ? "—"
        : Money.Format(value < 0 ? -value : value) + " " + (value < 0 ? "دائن" : "مدين");

    /// <summary>
    /// Same as Balance, except that zero is shown as a zero amount instead of a dash.
    /// </summary>
    private static string AccountBalance(long value) => value == 0 ? Amount(0) : Balance(value);

    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private static string Method(PurchaseMethod method) => method switch
    {
        PurchaseMethod.Cash => "نقدي",
        PurchaseMethod.Bank => "بنك",
        _ => "آجل",
    };

    /// <summary>
    /// Any unlisted code, including "manual", falls back to the manual entry label.
    /// </summary>
    private static string Source(string value) => value switch
    {
        "sale" => "بيع",
        "purchase" => "شراء",
        "supplier-payment" => "سداد مورد",
        "supplier-opening" => "رصيد مورد",
        "cash-deposit" => "إيداع صاحب المحل",
        "cash-withdrawal" => "سحب صاحب المحل",
        "retained-change" => "باقي تركه العميل",
        "cash-count" => "تسوية جرد الخزنة",
        "valuation" => "تقييم",
        "adjustment" => "تسوية مخزون",
        "sale-return" => "مرتجع بيع",
        "purchase-return" => "مرتجع شراء",
        _ => "قيد يدوي",
    };
}
