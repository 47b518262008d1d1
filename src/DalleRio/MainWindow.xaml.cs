/*
 * Runs the main point-of-sale window: a sidebar of sections, each shown only if the session can
 * access it, switches between the cashier, inventory, invoice history, settings and operations
 * views, whose lists are observable collections bound through a DataContext set to the window
 * itself. Typing, filter changes, scans and clicks either restart a debounce timer or call a
 * handler, and the handler runs its database work on the thread pool with Task.Run before applying
 * the result on the UI thread. Each list keeps a generation counter, and a result is applied only
 * if its counter is still the latest, so stale responses are dropped. Changing operations go
 * through Run, which holds the shared busy flag, and modal windows go through Ask, which holds
 * dialogOpen; most handlers check these flags and return early. The cart belongs to saleId, which
 * is passed when a sale is held or completed and is renewed each time the cart is cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DalleRio.Core;

namespace DalleRio;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Database used by every view; most calls are wrapped in Task.Run so the UI thread stays free
    /// while they execute.
    /// </summary>
    private readonly ShopDatabase db;
    /// <summary>
    /// Used only to build the per-store folder path for the safety backup written before an
    /// inventory import.
    /// </summary>
    private readonly Guid storeId;
    /// <summary>
    /// Handed to ActivationWindow when a manager changes the activation key.
    /// </summary>
    private readonly LicenseService licenses;
    /// <summary>
    /// Signed-in user; CanAccess and IsManager gate almost every handler, and the session is passed
    /// into sale, return and restore calls.
    /// </summary>
    private readonly ShopSession session;
    /// <summary>
    /// Scheduler for automatic backups; the settings page reads its Settings and calls Configure
    /// and RunNowAsync.
    /// </summary>
    private readonly BackupScheduler backups;
    /// <summary>
    /// Pairs each sidebar button with the section it opens. Show looks a button up here with
    /// Single, so each button must appear once, and Initialize uses list order to pick the landing
    /// view for users without cashier access.
    /// </summary>
    private readonly (Button Button, ShopSection Section)[] navigation;
    /// <summary>
    /// Product tiles for the current cashier page, replaced whole on each catalog refresh.
    /// </summary>
    public ObservableCollection<ProductCard> Cards { get; } = [];
    /// <summary>
    /// Rows for the current inventory page, rebuilt on each inventory refresh without images.
    /// </summary>
    public ObservableCollection<ProductCard> Inventory { get; } = [];
    /// <summary>
    /// Receipt rows for the current history page, capped at 100.
    /// </summary>
    public ObservableCollection<ReceiptRow> History { get; } = [];
    /// <summary>
    /// Lines of the open sale; one line per product id, enforced by AddToCart reusing an existing
    /// line.
    /// </summary>
    public ObservableCollection<CartRow> Cart { get; } = [];
    /// <summary>
    /// Name printed on receipts, loaded from the database and distinct from the licensed name
    /// below; the setter is used by the save and restore handlers.
    /// </summary>
    public string StoreName { get; private set; }
    public string LicensedStoreName { get; }
    /// <summary>
    /// Managers appear by name alone; anyone else gets a fixed prefix before the name.
    /// </summary>
    public string UserLabel => session.IsManager ? session.Name : "الموظف · " + session.Name;
    /// <summary>
    /// Set by SwitchUser just before the window closes and read after it closes; true with a null
    /// NextSession comes from SignOut, true with a session comes from a scanned employee badge.
    /// </summary>
    internal bool SwitchUserRequested { get; private set; }
    internal ShopSession? NextSession { get; private set; }
    public bool HasCart => Cart.Count > 0;
    public bool CartEmpty => !HasCart;
    public string CartCountText
    {
        get
        {
            // Cart.Count counts lines while units adds their quantities, and each count picks its
            // wording by range: counts from 3 to 10 take the first word, all others the second.
            // Example: two lines of 3 and 4 pieces give "2" with the second word and "7" with the
            // first.
            var units = Cart.Sum(row => row.Item.Quantity);
            return $"{Cart.Count} {(Cart.Count is >= 3 and <= 10 ? "أصناف" : "صنف")} · {units} {(units is >= 3 and <= 10 ? "وحدات" : "وحدة")}";
        }
    }
    /// <summary>
    /// Sum of the line totals as a long, formatted by Money.Format for the two text properties
    /// below.
    /// </summary>
    public long CartTotal => Cart.Sum(row => row.Item.Total);
    public string CartAmountText => Money.Format(CartTotal);
    public string CartTotalText => CartAmountText + " ج.م.";
    /// <summary>
    /// Defaults hold until ApplyWidth and ArrangeProductRows measure the real layout after Loaded.
    /// </summary>
    public bool ShowNavLabels { get; private set; } = true;
    public double TileWidth { get; private set; } = 176;
    public double TileHeight { get; private set; } = 164;
    public bool CatalogEmpty => Cards.Count == 0;
    public bool CatalogPagination { get; private set; }
    /// <summary>
    /// Summary texts stay at these placeholders until the first RefreshInventory fills them from
    /// InventoryOverview.
    /// </summary>
    public string InventoryProductCountText { get; private set; } = "0";
    public string InventoryLowStockText { get; private set; } = "0";
    public string InventoryOutOfStockText { get; private set; } = "0";
    public string InventoryValueText { get; private set; } = "0.00 ج.م.";
    /// <summary>
    /// catalogPage is zero-based, so the first page shows as 1.
    /// </summary>
    public string CatalogPageText => $"صفحة {catalogPage + 1} · {Cards.Count} أصناف";
    /// <summary>
    /// An empty catalog with no search text and the default filter selection means nothing exists
    /// yet; otherwise the empty state says nothing matched. The hint below applies the same test.
    /// </summary>
    public string CatalogEmptyTitle => string.IsNullOrWhiteSpace(Search.Text) && CashierFilters.Selection == default
        ? "الأصناف هتظهر هنا"
        : "مفيش أصناف مطابقة";
    public string CatalogEmptyHint => string.IsNullOrWhiteSpace(Search.Text) && CashierFilters.Selection == default
        ? "افتح المخزون وأضف أول صنف عشان تبدأ البيع."
        : "جرّب اسم تاني أو اختار قسم أو فئة مختلفة.";
    /// <summary>
    /// Debounce: each keystroke stops and restarts this timer, so a catalog refresh runs once input
    /// has been quiet for 160 ms.
    /// </summary>
    private readonly DispatcherTimer catalogDelay = new() { Interval = TimeSpan.FromMilliseconds(160) };
    private readonly DispatcherTimer inventoryDelay = new() { Interval = TimeSpan.FromMilliseconds(160) };
    /// <summary>
    /// Separate debounce for barcode-looking input; its handler checks the text again when it
    /// fires, because the text may have changed.
    /// </summary>
    private readonly DispatcherTimer barcodeDelay = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// Capacity 1 serialises ProcessBarcode; Pay, Hold, ShowHeld and SignOut read CurrentCount and
    /// refuse to act while a scan holds it.
    /// </summary>
    private readonly SemaphoreSlim scans = new(1);
    /// <summary>
    /// Zero-based page indexes; every search or filter change resets them to 0.
    /// </summary>
    private int catalogPage;
    private int inventoryPage;
    /// <summary>
    /// Generation counters: a refresh takes ++counter and drops its result if the counter moved on
    /// meanwhile; the text-change handlers also bump them so an in-flight result is discarded
    /// before the debounced refresh runs.
    /// </summary>
    private int catalogGeneration;
    private int inventoryGeneration;
    private int historyGeneration;
    /// <summary>
    /// Identity of the open cart. Resuming a held sale adopts the held sale's id, and ClearCart
    /// replaces it after a sale is completed, held or discarded.
    /// </summary>
    private Guid saleId = Guid.NewGuid();
    /// <summary>
    /// Stack of "before" cursors for history paging: the bottom entry long.MaxValue requests the
    /// first page, the top entry is the current page's cursor, and Count is the page number shown.
    /// </summary>
    private readonly List<long> historyPages = [long.MaxValue];
    /// <summary>
    /// ready is true from Loaded until Closed; busy is held by Run; dialogOpen is held by Ask while
    /// a modal window is up.
    /// </summary>
    private bool ready, busy, dialogOpen;
    /// <summary>
    /// Receipt-number filter for history, or null for all receipts.
    /// </summary>
    private long? historyNumber;
    /// <summary>
    /// Count of held sales shown on the held-sales button; refreshed by RefreshHeldCount.
    /// </summary>
    private int heldCount;

    internal MainWindow(ShopDatabase db, StoreLicense store, LicenseService licenses, ShopSession session, BackupScheduler backups)
    {
        this.db = db;
        storeId = store.StoreId;
        this.licenses = licenses;
        this.session = session;
        this.backups = backups;
        // Receipt name comes from the database and the licensed name from the license, so the two
        // can differ.
        StoreName = db.ReceiptStoreName();
        LicensedStoreName = store.StoreName;
        InitializeComponent();
        // Binding target is the window itself; bound properties are refreshed through Changed,
        // which raises PropertyChanged.
        DataContext = this;
        navigation = [
            (HomeTab, ShopSection.Overview), (CashierTab, ShopSection.Cashier),
            (InventoryTab, ShopSection.Inventory), (HistoryTab, ShopSection.Invoices),
            (PurchasesTab, ShopSection.Purchases), (CashTab, ShopSection.Cash),
            (EmployeesTab, ShopSection.Employees), (AccountingTab, ShopSection.Accounting),
            (ReportsTab, ShopSection.Reports), (SettingsTab, ShopSection.Settings)];
        // Buttons for sections the session cannot open are collapsed, not just disabled.
        foreach (var (button, section) in navigation) button.Visibility = session.CanAccess(section) ? Visibility.Visible : Visibility.Collapsed;
        // Users without cashier access never see the cashier view; Initialize then opens their
        // first allowed section instead.
        if (!session.CanAccess(ShopSection.Cashier)) CashierView.Visibility = Visibility.Collapsed;
        OperationsView.Bind(db, session);
        OperationsView.CashierRequested += NavigateCashier;
        CashierFilters.FilterChanged += CatalogFilterChanged;
        InventoryFilters.FilterChanged += InventoryFilterChanged;
        // Each timer stops itself first, so one burst of input produces one refresh rather than
        // one per interval.
        catalogDelay.Tick += async (_, _) =>
        {
            catalogDelay.Stop();
            await RefreshCatalog();
        };
        inventoryDelay.Tick += async (_, _) =>
        {
            inventoryDelay.Stop();
            await RefreshInventory();
        };
        barcodeDelay.Tick += async (_, _) =>
        {
            barcodeDelay.Stop();
            // This fires 180 ms after the last keystroke, so the state is checked again: a dialog
            // may be open, another view shown, or the text may no longer be all digits.
            if (!ready || busy || dialogOpen || !CashierView.IsVisible || !IsBarcodeInput(Search.Text)) return;
            var barcode = Search.Text.Trim();
            // Search is cleared and focused before the lookup so the next scan starts on an empty
            // box.
            Search.Clear();
            FocusSearch();
            await ProcessBarcode(barcode);
        };
        Loaded += Initialize;
        // Closing is refused while an operation runs, and a non-empty cart needs confirmation
        // because it would be discarded, not held.
        Closing += (_, args) =>
        {
            if (busy) { args.Cancel = true; return; }
            if (HasCart && !Confirm("الفاتورة الحالية هتتقفل. لو محتاج ترجع لها، علّقها الأول. تقفل البرنامج؟"))
                args.Cancel = true;
        };
        // Clearing ready makes late text, size and filter events return early, and the timers are
        // stopped so no debounced refresh runs after close.
        Closed += (_, _) =>
        {
            ready = false;
            catalogDelay.Stop();
            inventoryDelay.Stop();
            barcodeDelay.Stop();
        };
    }

    /// <summary>
    /// Builds a BackupScheduler from the same database and license when the caller does not supply
    /// one.
    /// </summary>
    internal MainWindow(ShopDatabase db, StoreLicense store, LicenseService licenses, ShopSession session)
        : this(db, store, licenses, session, new BackupScheduler(db, store)) { }

    /// <summary>
    /// Runs once the window is loaded; ready is set first so the size, text and filter handlers
    /// start responding.
    /// </summary>
    private async void Initialize(object sender, RoutedEventArgs e)
    {
        ready = true;
        ApplyWidth();
        if (!session.CanAccess(ShopSection.Cashier))
        { navigation.First(item => session.CanAccess(item.Section)).Button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, navigation.First(item => session.CanAccess(item.Section)).Button)); return; }
        FocusSearch();
        // Filters, catalog and held count load one after another, each awaiting the last.
        await RefreshProductFilters();
        await RefreshCatalog();
        await RefreshHeldCount();
    }

    private void ApplyWidth()
    {
        // Example: at 1400 px wide the cart column is 1400 × .315 = 441 px, inside the 344–510
        // clamp; at 1200 it is 378. Below 1150 the sidebar shrinks to 64 px, the cart to 300 px
        // and labels hide.
        var wide = ActualWidth >= 1150;
        SidebarColumn.Width = new GridLength(wide ? 208 : 64);
        CartColumn.Width = new GridLength(wide ? Math.Min(Math.Max(ActualWidth * .315, 344), 510) : 300);
        ShowNavLabels = wide; Changed(nameof(ShowNavLabels));
        // Column changes alter the catalog viewport, so tile widths are recomputed.
        CalculateTiles();
    }
    /// <summary>
    /// The ready check skips size events raised before Loaded has run ApplyWidth for the first
    /// time.
    /// </summary>
    private void ArrangeWidth(object sender, SizeChangedEventArgs e) { if (ready && e.WidthChanged) ApplyWidth(); }
    /// <summary>
    /// Only horizontal viewport changes affect tile width.
    /// </summary>
    private void ResizeCatalogViewport(object sender, ScrollChangedEventArgs e) { if (ready && e.ViewportWidthChange != 0) CalculateTiles(); }
    private void ArrangeProductRows(object sender, SizeChangedEventArgs e)
    {
        if (!e.HeightChanged) return;
        // Sizes tiles so two rows fill the scroll area. Example: height 500 gives 250 − 8 = 242;
        // height 200 gives 92, raised to the 136 minimum; the maximum is 318.
        TileHeight = Math.Min(Math.Max(Math.Floor(ProductScroll.ActualHeight / 2) - 8, 136), 318);
        Changed(nameof(TileHeight));
    }
    private void CalculateTiles()
    {
        // Widths under 120 are skipped, which covers a viewport that has not been measured yet.
        var viewport = ProductScroll.ViewportWidth;
        if (viewport < 120) return;
        // Example: viewport 600 gives 3 columns of floor(200) − 8 = 192; 400 gives 2 columns of
        // 192; 250 gives 1 column of 242. The 8 px leaves room for tile margins.
        var columns = viewport >= 516 ? 3 : viewport >= 296 ? 2 : 1;
        TileWidth = Math.Floor(viewport / columns) - 8;
        Changed(nameof(TileWidth));
    }
    private void CatalogChanged(object sender, TextChangedEventArgs e)
    {
        if (!ready) return;
        // Resets to the first page, invalidates any in-flight catalog result and restarts the
        // debounce.
        catalogPage = 0; catalogGeneration++; catalogDelay.Stop(); catalogDelay.Start();
        barcodeDelay.Stop();
        // The barcode timer restarts only when the text currently looks like a barcode, so typing
        // a name never triggers a scan.
        if (IsBarcodeInput(Search.Text)) barcodeDelay.Start();
    }
    private async void CatalogFilterChanged(object? sender, EventArgs e)
    {
        if (!ready) return;
        // Filter changes refresh at once and cancel any pending debounced refresh; RefreshCatalog
        // bumps the generation itself.
        catalogPage = 0;
        catalogDelay.Stop();
        await RefreshCatalog();
    }

    private async Task RefreshProductFilters()
    {
        try
        {
            var selections = await Task.Run(db.ProductClassifications);
            // One classification list feeds both filter controls, so cashier and inventory offer
            // the same choices.
            CashierFilters.Bind(selections);
            InventoryFilters.Bind(selections);
        }
        catch (Exception error) { ShowError(error); }
    }

    /// <summary>
    /// Loads one page of six product tiles and their images; called after navigation, paging,
    /// sales, edits, stock changes, imports and restores.
    /// </summary>
    private async Task RefreshCatalog()
    {
        if (!session.CanAccess(ShopSection.Cashier)) return;
        var generation = ++catalogGeneration;
        // Inputs are read on the UI thread before Task.Run, since WPF controls can only be read
        // from the thread that owns them.
        var query = Search.Text;
        var filter = CashierFilters.Selection; var page = catalogPage;
        try
        {
            var result = await Task.Run(() =>
            {
                var current = db.SearchProducts(query, filter.Category, page, 6, filter.Department, null, true);
                // Images are decoded at 320 px inside the background task; products without an
                // image get a null image.
                return (current.HasMore, current.Items.Select(product => new ProductCard(product, product.HasImage ? ProductImages.Decode(db.ProductImage(product.Id), 320) : null)).ToArray());
            });
            // A newer refresh has started, so this result is dropped.
            if (generation != catalogGeneration) return;
            // Tiles are replaced and the scroll resets to the top for each new page.
            Replace(Cards, result.Item2); ProductScroll.ScrollToTop();
            CatalogPrev.IsEnabled = page > 0;
            CatalogNext.IsEnabled = result.HasMore;
            // Pagination controls show only when there is a previous or a next page.
            CatalogPagination = page > 0 || result.HasMore;
            Changed(nameof(CatalogEmpty), nameof(CatalogEmptyTitle), nameof(CatalogEmptyHint), nameof(CatalogPagination), nameof(CatalogPageText));
        }
        catch (Exception error) { if (generation == catalogGeneration) ShowError(error); }
    }
    private async void PreviousCatalogPage(object sender, RoutedEventArgs e)
    {
        if (catalogPage <= 0) return;
        catalogPage--;
        await RefreshCatalog();
    }
    private async void NextCatalogPage(object sender, RoutedEventArgs e)
    {
        // Relies on the enabled state that RefreshCatalog set from HasMore.
        if (!CatalogNext.IsEnabled) return;
        catalogPage++;
        await RefreshCatalog();
    }

    private async void HandleShortcut(object sender, KeyEventArgs e)
    {
        // Shortcuts work only in the cashier view, with no operation running and no dialog open.
        if (!ready || busy || dialogOpen || !CashierView.IsVisible) return;
        if (e.Key == Key.F2) { e.Handled = true; FocusSearch(); }
        else if (e.Key == Key.F9) { e.Handled = true; await Pay(); }
        else if (e.Key == Key.Return && Search.IsKeyboardFocused && !string.IsNullOrWhiteSpace(Search.Text))
        {
            e.Handled = true;
            barcodeDelay.Stop();
            var barcode = Search.Text.Trim(); Search.Clear(); FocusSearch();
            await ProcessBarcode(barcode);
        }
    }

    /// <summary>
    /// Resolves a scanned code: a product goes into the cart, otherwise the code is tried as an
    /// employee badge, which may switch user. The semaphore lets only one scan run at a time, so
    /// rapid scans are handled in order.
    /// </summary>
    internal async Task ProcessBarcode(string barcode)
    {
        if (!session.CanAccess(ShopSection.Cashier)) return;
        await scans.WaitAsync();
        try
        {
            var (product, employee) = await Task.Run(() =>
            {
                var current = db.FindBarcode(barcode);
                // Badge sign-in is attempted only when no product has this barcode.
                return (current, current is null ? db.SignInEmployeeBadge(barcode) : null);
            });
            // Checked again after the await, because the user may have opened a dialog or left the
            // cashier view during the lookup.
            if (busy || dialogOpen || !CashierView.IsVisible) return;
            if (product is not null)
            {
                // Reuses the tile image if the product is on the current catalog page, otherwise
                // decodes a 64 px thumbnail; an existing cart line keeps its own thumbnail, so no
                // decode is needed then.
                var thumbnail = Cards.FirstOrDefault(card => card.Product.Id == product.Id)?.Image;
                if (thumbnail is null && product.HasImage && !Cart.Any(row => row.Item.ProductId == product.Id))
                {
                    thumbnail = await Task.Run(() => ProductImages.Decode(db.ProductImage(product.Id), 64));
                }
                // Rechecked again because the thumbnail decode was another await.
                if (!busy && !dialogOpen && CashierView.IsVisible) AddToCart(product, thumbnail);
            }
            else if (employee != null && employee.Employee?.Id != session.Employee?.Id) await SwitchUser(employee);
        }
        catch (ShopException) { SetStatus("الباركود مش مسجّل لصنف أو موظف نشط.", true); }
        catch (Exception error) { ShowError(error); }
        finally { scans.Release(); }
    }

    /// <summary>
    /// Sign-out is refused while a scan holds the semaphore.
    /// </summary>
    private async void SignOut(object sender, RoutedEventArgs e) { if (scans.CurrentCount != 0) await SwitchUser(null); }
    /// <summary>
    /// Holds any open cart under saleId so the next user can resume it, then closes the window with
    /// the switch flags set.
    /// </summary>
    private async Task SwitchUser(ShopSession? next)
    {
        // SwitchUserRequested blocks a second switch while the first is still closing.
        if (busy || dialogOpen || SwitchUserRequested) return;
        await Run(async () =>
        {
            if (HasCart)
            {
                var items = Cart.Select(row => row.Item).ToArray();
                await Task.Run(() => db.HoldSale(saleId, items));
                ClearCart();
            }
            // Set only if holding succeeded; if HoldSale throws, Run shows the error and the
            // window stays open.
            NextSession = next; SwitchUserRequested = true;
        });
        // Close runs after Run has cleared busy and the cart is empty, so the Closing handler
        // neither cancels nor asks for confirmation.
        if (SwitchUserRequested) Close();
    }
    private void FocusSearch()
    {
        Search.Focus(); Search.SelectAll();
    }

    /// <summary>
    /// True when, after Money.Digits, the text is non-empty and every character is an ASCII digit
    /// 0–9. Empty or whitespace input gives false.
    /// </summary>
    private static bool IsBarcodeInput(string value)
    {
        var raw = value.Trim();
        var normalized = Money.Digits(raw);
        return normalized.Length > 0 && normalized.All(character => character is >= '0' and <= '9');
    }

    private void PickProduct(object sender, RoutedEventArgs e)
    {
        // Tile buttons carry their ProductCard in Tag; clicks while busy are ignored.
        if (busy || sender is not Button { Tag: ProductCard card }) return;
        AddToCart(card.Product, card.Image);
        FocusSearch();
    }

    /// <summary>
    /// Adds one unit of a product, creating a line or growing the existing one. A new line needs
    /// stock above zero and fewer than 1000 lines; an existing line is capped at min(stock,
    /// 100000). Example: stock 5 with quantity already 5 is refused with a status message.
    /// </summary>
    private void AddToCart(Product product, ImageSource? thumbnail)
    {
        if (!session.CanAccess(ShopSection.Cashier)) return;
        var line = Cart.FirstOrDefault(row => row.Item.ProductId == product.Id);
        var newLine = line is null;
        if (line is null)
        {
            if (product.Stock <= 0 || Cart.Count >= 1000)
            {
                SetStatus(product.Stock <= 0 ? $"رصيد «{product.Name}» خلص." : "وصلت للحد الأقصى للأصناف في الفاتورة.", true);
                return;
            }
            // New lines start at quantity 1 at the product's current price and record the stock
            // known at this moment.
            line = new(new(product.Id, product.Name, product.Price, 1), product.Stock, thumbnail);
            Cart.Add(line);
        }
        else
        {
            var limit = Math.Min(product.Stock, 100_000);
            if (line.Item.Quantity >= limit)
            {
                SetStatus($"الكمية المطلوبة من «{product.Name}» أكبر من الرصيد المتاح.", true);
                return;
            }
            // The line's stock is updated from the freshly loaded product before incrementing, so
            // later Increment calls use the newer figure.
            line.Stock = product.Stock;
            line.ChangeQuantity(1);
        }
        CartList.SelectedItem = line;
        // Only new lines are scrolled into view; an existing line is just selected.
        if (newLine) CartList.ScrollIntoView(line);
        CartChanged(); SetStatus($"تمت إضافة «{product.Name}».");
    }
    private void Increment(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (sender is not Button { Tag: long id }) return;
        var line = Cart.FirstOrDefault(row => row.Item.ProductId == id);
        if (line is null) return;
        // Uses the stock recorded on the line (at add, resume or adjustment), with the same 100000
        // cap as AddToCart.
        var limit = Math.Min(line.Stock, 100_000);
        if (line.Item.Quantity >= limit) { SetStatus($"مفيش كمية إضافية متاحة من «{line.Item.Name}».", true); return; }
        line.ChangeQuantity(1); CartChanged();
    }
    private void Decrement(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (sender is not Button { Tag: long id }) return;
        var line = Cart.FirstOrDefault(row => row.Item.ProductId == id);
        if (line is null) return;
        // Decrementing a quantity of 1 removes the line, so quantities never reach zero.
        if (line.Item.Quantity == 1) Cart.Remove(line); else line.ChangeQuantity(-1);
        CartChanged();
    }
    private void RemoveLine(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        if (sender is not Button { Tag: long id }) return;
        var line = Cart.FirstOrDefault(row => row.Item.ProductId == id);
        if (line is null) return;
        // The line's name is still readable after removal for the status message.
        Cart.Remove(line); CartChanged(); FocusSearch(); SetStatus($"تم حذف «{line.Item.Name}» من الفاتورة.");
    }

    private async void Checkout(object sender, RoutedEventArgs e) => await Pay();
    /// <summary>
    /// Completes the sale: asks for payment, saves it, clears the cart, then opens the drawer and
    /// prints. Refused while a scan is running, so a late scan cannot change the cart mid-checkout.
    /// </summary>
    private async Task Pay()
    {
        if (!session.CanAccess(ShopSection.Cashier) || !HasCart || busy || dialogOpen || scans.CurrentCount == 0) return;
        // Set inside Run and read after it, because drawer and printing happen outside Run.
        Receipt? receipt = null;
        await Run(async () =>
        {
            var payment = new PaymentWindow(CartTotal, session.Name);
            // Cancelling the payment window, or getting no Payment from it, leaves the cart
            // untouched.
            if (!Ask(payment) || payment.Payment is not { } completed) return;
            // saleId and the items are copied before the background save; ClearCart replaces
            // saleId right after.
            var request = saleId; var items = Cart.Select(row => row.Item).ToArray();
            receipt = await Task.Run(() => db.CompleteSaleForUser(request, items, completed, session));
            ClearCart();
            SetStatus($"تم حفظ الفاتورة رقم {receipt.Number}.");
            await RefreshHeldCount();
            // Catalog is reloaded so tile stock reflects what was just sold.
            await RefreshCatalog();
        });
        FocusSearch();
        if (receipt is not null)
        {
            // Drawer and printer run after the sale is saved and busy is cleared; their failures
            // are reported separately and the sale stays saved.
            await OpenDrawerAfterSale();
            await PrintAfterSale(receipt);
        }
    }
    /// <summary>
    /// Prints a receipt and reports the outcome in PrintStatus, apart from the main status line;
    /// Reprint uses it too. Printer settings are read fresh on every call.
    /// </summary>
    private async Task PrintAfterSale(Receipt receipt)
    {
        try
        {
            var settings = await Task.Run(db.Printer);
            await ReceiptPrinter.Print(receipt, settings);
            PrintStatus.Text = $"تم إرسال إيصال الفاتورة {receipt.Number} للطابعة.";
            PrintStatus.Foreground = (Brush)FindResource("Success");
        }
        catch (Exception error)
        {
            // On failure the message points the user to reprinting from the invoice history.
            PrintStatus.Text = $"إيصال {receipt.Number} · {App.Describe(error)} تقدر تعيد الطباعة من سجل الفواتير.";
            PrintStatus.Foreground = (Brush)FindResource("Danger");
        }
        PrintStatus.Visibility = Visibility.Visible;
        UpdateWorkspaceStatus();
        // Raises a live-region event so screen readers announce the new print status.
        UIElementAutomationPeer.FromElement(PrintStatus)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
    private async Task OpenDrawerAfterSale()
    {
        try
        {
            var settings = await Task.Run(db.Printer);
            // With the drawer disabled nothing happens and no status is set.
            if (settings.DrawerMode == CashDrawerMode.Disabled) return;
            await ReceiptPrinter.OpenDrawer(settings);
            SetStatus("تم فتح درج الكاشير.");
        }
        catch (Exception error)
        {
            // The message states that the sale was saved even though the drawer did not open.
            SetStatus($"تم حفظ الفاتورة، لكن درج الكاشير ما اتفتحش. {App.Describe(error)}", true);
        }
    }
    private async void Hold(object sender, RoutedEventArgs e)
    {
        // Busy is not checked here because Run returns at once when an operation is already
        // running.
        if (!session.CanAccess(ShopSection.Cashier) || !HasCart || scans.CurrentCount == 0) return;
        await Run(async () =>
        {
            var request = saleId; var items = Cart.Select(row => row.Item).ToArray();
            await Task.Run(() => db.HoldSale(request, items));
            // ClearCart assigns a new saleId, so the next sale does not reuse the held one's id.
            ClearCart(); await RefreshHeldCount(); SetStatus("تم تعليق الفاتورة.");
        });
        FocusSearch();
    }
    /// <summary>
    /// Lists held sales; the chosen one is either deleted or loaded into an empty cart.
    /// </summary>
    private async void ShowHeld(object sender, RoutedEventArgs e)
    {
        if (!session.CanAccess(ShopSection.Cashier) || busy || scans.CurrentCount == 0) return;
        await Run(async () =>
        {
            var held = await Task.Run(db.ListHeldSales);
            // With nothing held, the window is not opened.
            if (held.Count == 0) { SetStatus("مفيش فواتير معلّقة."); return; }
            var window = new HeldWindow(held);
            if (!Ask(window) || window.Selected is not { } id) return;
            if (window.Remove)
            {
                if (!Confirm("تحذف الفاتورة المعلّقة دي؟")) return;
                await Task.Run(() => db.DeleteHeldSale(id));
                // If the deleted sale is the one currently open, the cart gets a fresh id so a
                // later hold or sale does not reuse the deleted id.
                if (saleId == id) saleId = Guid.NewGuid();
                await RefreshHeldCount(); SetStatus("تم حذف الفاتورة المعلّقة.");
                return;
            }
            // Resuming needs an empty cart; the user must hold or finish the current sale first.
            if (HasCart) { SetStatus("علّق الفاتورة الحالية قبل فتح فاتورة تانية.", true); return; }
            var loaded = await Task.Run(() => db.GetHeldSale(id).Select(item =>
            {
                // Current stock comes from FindProduct; a product that no longer exists gives
                // stock 0 and no thumbnail.
                var product = db.FindProduct(item.ProductId);
                var thumbnail = product?.HasImage == true ? ProductImages.Decode(db.ProductImage(item.ProductId), 64) : null;
                return new CartRow(item, product?.Stock ?? 0, thumbnail);
            }).ToArray());
            // Adopting the held id means holding or completing this cart later uses the same sale
            // id.
            saleId = id; Replace(Cart, loaded); CartChanged();
            // Warns when any resumed line asks for more than current stock; the lines are kept as
            // they are, not trimmed.
            SetStatus(loaded.Any(line => line.Item.Quantity > line.Stock)
                ? "الفاتورة اتفتحت. راجع الأصناف اللي رصيدها أقل من الكمية المطلوبة."
                : "تم استئناف الفاتورة.", loaded.Any(line => line.Item.Quantity > line.Stock));
        });
        FocusSearch();
    }
    private async Task RefreshHeldCount()
    {
        try
        {
            // The whole held list is loaded just to count it.
            heldCount = await Task.Run(() => db.ListHeldSales().Count);
            Changed(nameof(HeldButtonText));
        }
        catch (Exception error) { ShowError(error); }
    }
    public string HeldButtonText => heldCount > 0 ? $"الفواتير المعلّقة ({heldCount})" : "الفواتير المعلّقة";
    private void ClearCart()
    {
        // Every clear gets a new sale id, so the next cart is a new sale.
        Cart.Clear(); saleId = Guid.NewGuid(); CartChanged();
    }
    /// <summary>
    /// CartTotal itself is not raised; the bound text properties derived from it are.
    /// </summary>
    private void CartChanged() => Changed(nameof(HasCart), nameof(CartEmpty), nameof(CartCountText), nameof(CartTotalText), nameof(CartAmountText));
    private void OpenCashier(object sender, RoutedEventArgs e) => NavigateCashier();
    /// <summary>
    /// Also reached through OperationsView.CashierRequested; it refreshes the catalog each time the
    /// cashier view opens.
    /// </summary>
    private async void NavigateCashier()
    {
        if (busy || !Show(CashierView, CashierTab)) return;
        FocusSearch();
        await RefreshCatalog();
    }
    private async void OpenInventory(object sender, RoutedEventArgs e)
    {
        if (busy || !Show(InventoryView, InventoryTab)) return;
        // Classifications are reloaded each time, so the filters include categories added
        // elsewhere.
        await RefreshProductFilters();
        await RefreshInventory();
    }
    private async void InventoryFilterChanged(object? sender, EventArgs e)
    {
        if (!ready) return;
        inventoryPage = 0;
        inventoryDelay.Stop();
        await RefreshInventory();
    }
    private void InventoryStatusChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes before Loaded or during an operation are ignored.
        if (!ready || busy) return;
        inventoryPage = 0; inventoryGeneration++; inventoryDelay.Stop(); inventoryDelay.Start();
    }
    private void InventoryChanged(object sender, TextChangedEventArgs e)
    {
        if (!ready) return;
        inventoryPage = 0; inventoryGeneration++; inventoryDelay.Stop(); inventoryDelay.Start();
    }
    /// <summary>
    /// Loads one page of 40 inventory rows and the store-wide summary counts in a single background
    /// task, applied only if still the latest request.
    /// </summary>
    private async Task RefreshInventory()
    {
        if (!session.CanAccess(ShopSection.Inventory)) return;
        var generation = ++inventoryGeneration;
        var page = inventoryPage;
        var query = InventorySearch.Text;
        var filter = InventoryFilters.Selection;
        // The stock filter is the Tag string of the selected combo item, or empty when no item is
        // selected or the Tag is not a string.
        var stockState = (InventoryStockFilter.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        try
        {
            var (search, summary) = await Task.Run(() => (
                db.SearchProducts(query, filter.Category, page, 40, filter.Department, stockState, false),
                db.InventoryOverview()));
            if (generation != inventoryGeneration) return;
            Replace(Inventory, search.Items.Select(item => new ProductCard(item, null)));
            // Counts are formatted with the invariant culture, so the digits do not depend on the
            // system locale.
            InventoryProductCountText = summary.ProductCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            InventoryLowStockText = summary.LowStock.ToString(System.Globalization.CultureInfo.InvariantCulture);
            InventoryOutOfStockText = summary.OutOfStock.ToString(System.Globalization.CultureInfo.InvariantCulture);
            InventoryValueText = Money.Format(summary.StockValue) + " ج.م.";
            Changed(nameof(InventoryProductCountText), nameof(InventoryLowStockText), nameof(InventoryOutOfStockText), nameof(InventoryValueText));
            InventoryPrev.IsEnabled = page > 0;
            InventoryNext.IsEnabled = search.HasMore;
            InventoryPageLabel.Text = Inventory.Count == 0
                ? "مفيش أصناف مطابقة"
                : $"صفحة {page + 1} · {Inventory.Count} صنف";
        }
        catch (Exception error) { if (generation == inventoryGeneration) ShowError(error); }
    }
    private async void PreviousInventoryPage(object sender, RoutedEventArgs e)
    {
        if (inventoryPage <= 0) return;
        inventoryPage--;
        await RefreshInventory();
    }
    private async void NextInventoryPage(object sender, RoutedEventArgs e)
    {
        if (!InventoryNext.IsEnabled) return;
        inventoryPage++;
        await RefreshInventory();
    }
    private void InventorySelection(object sender, SelectionChangedEventArgs e)
    {
        var card = InventoryGrid.SelectedItem as ProductCard;
        // Row actions are enabled only while a product is selected.
        EditProductButton.IsEnabled = AdjustStockButton.IsEnabled = ValueStockButton.IsEnabled =
            ProductBarcodeButton.IsEnabled = card != null;
        // The barcode button reads as "generate" when the product has no barcode and "print" when
        // it has one.
        ProductBarcodeButton.Content = string.IsNullOrWhiteSpace(card?.Product.Barcode) ? "توليد باركود" : "طباعة باركود";
        SelectedProductLabel.Text = card?.Product.Name ?? "حدّد صنف لعرض إجراءاته";
    }
    private void EditInventoryRow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // Only left clicks that land inside a data row open the editor; clicks on headers or empty
        // space are ignored.
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(InventoryGrid, source) is DataGridRow)
            EditProduct(sender, e);
    }
    /// <summary>
    /// Makes sure the selected product has a barcode, then shows its label for printing.
    /// </summary>
    private async void ShowProductBarcode(object sender, RoutedEventArgs e)
    {
        if (!session.CanAccess(ShopSection.Inventory) || InventoryGrid.SelectedItem is not ProductCard row) return;
        await Run(async () =>
        {
            var product = await Task.Run(() => db.EnsureProductBarcode(row.Product.Id));
            var barcode = product.Barcode ?? throw new ShopException("تعذّر حفظ باركود الصنف.");
            // A changed barcode means one was just generated; the grid is reloaded and the same
            // product reselected by id, because the refresh replaces every card object.
            if (barcode != row.Product.Barcode)
            {
                await RefreshInventory();
                InventoryGrid.SelectedItem = Inventory.FirstOrDefault(item => item.Product.Id == product.Id);
                SetStatus($"تم حفظ باركود «{product.Name}».");
            }
            BarcodeLabels.Show(this, product.Name, barcode, true);
        });
    }
    private async void ValueStock(object sender, RoutedEventArgs e)
    {
        if (!session.CanAccess(ShopSection.Inventory) || InventoryGrid.SelectedItem is not ProductCard row) return;
        await Run(async () =>
        {
            var quantity = await Task.Run(() => db.UnpricedQuantity(row.Product.Id));
            // Thrown inside Run, so the message appears in the status line instead of a dialog
            // opening.
            if (quantity == 0) throw new ShopException("مفيش رصيد غير مقيّم للصنف ده.");
            if (BusinessDialogs.ValueStock(this, db, row.Product, quantity)) SetStatus("تم تسجيل تكلفة الرصيد المتاح وترحيل القيد.");
        });
    }
    private async void AddProduct(object sender, RoutedEventArgs e) => await Edit(null);
    private async void ImportInventory(object sender, RoutedEventArgs e)
    {
        if (busy || !session.CanAccess(ShopSection.Inventory)) return;
        // The file dialog opens before Run, so a cancelled pick never sets busy.
        var picker = new Microsoft.Win32.OpenFileDialog { Title = "اختار ملف أصناف Excel أو حزمة الاستيراد", Filter = "Excel أو حزمة الصور (*.xlsx;*.zip)|*.xlsx;*.zip|Excel (*.xlsx)|*.xlsx|حزمة استيراد (*.zip)|*.zip", CheckFileExists = true };
        if (picker.ShowDialog(this) != true) return;
        string? temporaryDirectory = null;
        await Run(async () =>
        {
            SetStatus("جاري استيراد الأصناف من Excel…");
            // A zip package is extracted to a temporary folder; its path is kept so it can be
            // deleted afterwards.
            var (importFile, extractedDirectory) = await Task.Run(() => PrepareInventoryImportFile(picker.FileName));
            temporaryDirectory = extractedDirectory;
            InventoryImportResult result;
            try
            {
                result = await Task.Run(() =>
                {
                    // A timestamped, uniquely named database copy is written under the store's
                    // data folder before the import changes anything.
                    db.CreateBackup(Path.Combine(App.DataRoot, "stores", storeId.ToString("N"),
                        $"before-inventory-import-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.sqlite"));
                    return db.ImportProductsFromExcel(importFile, session, true, true);
                });
            }
            finally
            {
                // The extracted folder is deleted whether or not the import succeeds.
                if (temporaryDirectory != null) Directory.Delete(temporaryDirectory, true);
            }
            // Views are reloaded only when the import changed something; a run that only skipped
            // or reported conflicts leaves them as they are.
            if (result.Added > 0 || result.BarcodesFilled > 0 || result.ImagesSaved > 0 || result.PackagingUpdated > 0)
            {
                inventoryPage = catalogPage = 0;
                await RefreshProductFilters();
                await RefreshInventory();
                await RefreshCatalog();
            }
            // Added and skipped are always reported; every other count is appended only when above
            // zero.
            var message = $"تمت إضافة {result.Added} صنف. تكرارات تم تخطيها: {result.Skipped}.";
            if (result.BarcodesFilled > 0) message += $" باركود لأصناف موجودة: {result.BarcodesFilled}.";
            if (result.BarcodeConflicts > 0) message += $" تعارضات باركود: {result.BarcodeConflicts}.";
            if (result.ImagesSaved > 0) message += $" صور تم حفظها: {result.ImagesSaved}.";
            if (result.UnavailableImages > 0)
                message += $" صور غير متاحة: {result.UnavailableImages}. حط ملف \u200E.images.zip\u200E بجانب Excel وأعد الاستيراد.";
            if (result.WithoutCartonSize > 0) message += $" بدون عدد كرتونة: {result.WithoutCartonSize}.";
            if (result.PackagingUpdated > 0) message += $" مواصفات توريد تم تحديثها: {result.PackagingUpdated}.";
            if (result.DeferredPackaging > 0) message += $" مؤجّل لنقص مواصفة التوريد: {result.DeferredPackaging}. اكتب عدد الكرتونة أو حدّد بالقطعة/الشكارة في Excel.";
            if (result.PackagingConflicts > 0) message += $" مواصفات مختلفة تحتاج مراجعة: {result.PackagingConflicts}.";
            SetStatus(message);
        });
    }

    /// <summary>
    /// Returns the workbook to import and, for a zip, the temporary folder that the caller must
    /// delete. Files that are not zip are returned as they are with a null folder.
    /// </summary>
    private static (string ImportFile, string? ExtractedDirectory) PrepareInventoryImportFile(string filePath)
    {
        if (!string.Equals(Path.GetExtension(filePath), ".zip", StringComparison.OrdinalIgnoreCase))
            return (filePath, null);
        var extractDirectory = Path.Combine(Path.GetTempPath(), "DalleRio-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractDirectory);
        try
        {
            System.IO.Compression.ZipFile.ExtractToDirectory(filePath, extractDirectory);
            var workbooks = Directory.GetFiles(extractDirectory, "*.xlsx", SearchOption.AllDirectories);
            // Exactly one .xlsx anywhere in the package is required; zero or two workbooks fail
            // with a ShopException.
            if (workbooks.Length != 1)
                throw new ShopException("حزمة الاستيراد لازم تحتوي ملف Excel واحد بصيغة \u200E.xlsx\u200E.");
            return (workbooks[0], extractDirectory);
        }
        catch
        {
            // On any failure the half-extracted folder is deleted and the error rethrown, so only
            // a successful return hands ownership to the caller.
            Directory.Delete(extractDirectory, true);
            throw;
        }
    }

    private async void EditProduct(object sender, RoutedEventArgs e)
    {
        if (InventoryGrid.SelectedItem is ProductCard row) await Edit(row.Product);
    }
    /// <summary>
    /// Opens the product editor for a new product (null) or an existing one; the editor saves
    /// through the callback given here.
    /// </summary>
    private async Task Edit(Product? product)
    {
        if (!session.CanAccess(ShopSection.Inventory)) return;
        await Run(async () =>
        {
            // Image bytes load only when the product has an image; classifications are loaded with
            // them in the same background task.
            var loaded = await Task.Run(() => (
                product?.HasImage == true ? db.ProductImage(product.Id) : null,
                (IReadOnlyList<global::DalleRio.Core.ProductClassification>)db.ProductClassifications()));
            var selection = InventoryFilters.Selection;
            var window = new ProductWindow(product, loaded.Item1, loaded.Item2, selection,
                (draft, stock) => Task.Run(() => db.SaveProduct(product?.Id, draft, stock)));
            if (!Ask(window)) return;
            SetStatus(product == null ? "تمت إضافة الصنف." : "تم حفظ تعديلات الصنف.");
            // After a save both views return to page one and the filters reload, because a new
            // category may now exist.
            inventoryPage = 0; await RefreshProductFilters(); await RefreshInventory();
            catalogPage = 0; await RefreshCatalog();
        });
    }
    private async void AdjustStock(object sender, RoutedEventArgs e)
    {
        if (!session.CanAccess(ShopSection.Inventory) || InventoryGrid.SelectedItem is not ProductCard row) return;
        await Run(async () =>
        {
            var window = new AdjustmentWindow(row.Product);
            if (!Ask(window)) return;
            await Task.Run(() => db.AdjustStock(row.Product.Id, window.Quantity, window.Reason));
            // Open cart lines for this product take the grid's stock plus the adjustment; the
            // checked arithmetic throws on overflow, and Run reports it.
            foreach (var line in Cart.Where(item => item.Item.ProductId == row.Product.Id)) line.Stock = checked(row.Product.Stock + window.Quantity);
            await RefreshInventory(); await RefreshCatalog(); SetStatus("تم تسجيل تسوية الرصيد.");
        });
    }

    private async void OpenHistory(object sender, RoutedEventArgs e)
    {
        if (busy || !Show(HistoryView, HistoryTab)) return;
        await LoadHistory();
    }
    private async void HistoryEnter(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return; e.Handled = true; await FilterHistory();
    }
    private async void SearchHistory(object sender, RoutedEventArgs e) => await FilterHistory();
    private async Task FilterHistory()
    {
        // Example: "0" or a number too large for a long is rejected; empty text clears the filter.
        var text = Money.Digits(ReceiptSearch.Text.Trim());
        if (text.Length > 0 && (!long.TryParse(text, out var number) || number < 1))
        {
            SetStatus("اكتب رقم فاتورة صحيح.", true);
            return;
        }
        historyNumber = text.Length == 0 ? null : long.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        // A new filter starts paging again from the first page.
        historyPages.Clear(); historyPages.Add(long.MaxValue);
        await LoadHistory();
    }
    /// <summary>
    /// Loads the history page under the cursor on top of historyPages; at most 100 rows are shown.
    /// </summary>
    private async Task LoadHistory()
    {
        if (!session.CanAccess(ShopSection.Invoices)) return;
        var generation = ++historyGeneration;
        var before = historyPages[^1];
        var number = historyNumber;
        try
        {
            var page = await Task.Run(() => db.ReceiptHistory(number, before));
            if (generation != historyGeneration) return;
            Replace(History, page.Take(100).Select(receipt => new ReceiptRow(receipt)));
            HistoryPrev.IsEnabled = historyPages.Count > 1;
            // More than 100 results means another page exists, so Older is enabled.
            HistoryNext.IsEnabled = page.Count > 100;
            HistoryCount.Text = History.Count == 0 ? "مفيش فواتير مطابقة" : $"صفحة {historyPages.Count}";
        }
        catch (Exception error) { if (generation == historyGeneration) ShowError(error); }
    }
    private async void NewerHistory(object sender, RoutedEventArgs e)
    {
        if (historyPages.Count <= 1) return;
        // Popping the top cursor returns to the previous page; the first page's cursor is never
        // removed.
        historyPages.RemoveAt(historyPages.Count - 1); await LoadHistory();
    }
    private async void OlderHistory(object sender, RoutedEventArgs e)
    {
        if (!HistoryNext.IsEnabled || History.Count == 0) return;
        // The number of the last row shown becomes the next cursor. Example: from page 1 this
        // pushes a second entry, so the label reads page 2, and Newer pops back.
        historyPages.Add(History[^1].Receipt.Number); await LoadHistory();
    }
    private void HistorySelection(object sender, SelectionChangedEventArgs e)
    {
        ReceiptDetailButton.IsEnabled = ReprintButton.IsEnabled = HistoryGrid.SelectedItem is ReceiptRow;
    }
    private void OpenReceiptRow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is DependencyObject source && ItemsControl.ContainerFromElement(HistoryGrid, source) is DataGridRow)
            OpenReceipt(sender, e);
    }
    private async void OpenReceipt(object sender, RoutedEventArgs e)
    {
        // Shows a receipt's lines in a form; managers also get a customer-return action there.
        if (!session.CanAccess(ShopSection.Invoices) || HistoryGrid.SelectedItem is not ReceiptRow row) return;
        await Run(async () =>
        {
            // The full receipt is reloaded by RequestId; a missing receipt raises a ShopException,
            // which Run shows.
            var receipt = await Task.Run(() => db.ReadReceipt(row.Receipt.RequestId))
                ?? throw new ShopException("الفاتورة دي مش موجودة.");
            var form = new BusinessForm($"فاتورة رقم {receipt.Number}", 660, "ReceiptIcon");
            var meta = form.Hint("");
            // The date run is forced left-to-right so its digits and separators keep their order
            // inside right-to-left text.
            meta.Inlines.Add(new System.Windows.Documents.Run(row.DateText) { FlowDirection = FlowDirection.LeftToRight });
            meta.Inlines.Add(new System.Windows.Documents.Run($" · {row.EmployeeText} · دفع {row.MethodText}"));
            form.Add(BusinessForm.Table(receipt.Items.Select(item => new
            { item.Name, item.Quantity, UnitPrice = Money.Format(item.UnitPrice), Total = Money.Format(item.Total) }).ToArray(),
                ("الصنف", "Name", 2.4), ("الكمية", "Quantity", 1), ("سعر الوحدة (ج.م.)", "UnitPrice", 1.25), ("الإجمالي (ج.م.)", "Total", 1.25)));
            form.Hint("الإجمالي " + row.TotalText);
            if (session.IsManager) form.Button("مرتجع الزبون", () =>
            {
                // A successful return closes the receipt form by setting its DialogResult.
                if (BusinessDialogs.ReturnSale(this, db, receipt, session)) { form.DialogResult = true; SetStatus("تم تسجيل مرتجع الزبون."); }
            }, null);
            form.AddClose(); Ask(form);
        });
    }
    private async void Reprint(object sender, RoutedEventArgs e)
    {
        if (!session.CanAccess(ShopSection.Invoices) || HistoryGrid.SelectedItem is not ReceiptRow row) return;
        // Read failures are reported by Run; print failures are handled inside PrintAfterSale.
        await Run(async () => await PrintAfterSale(await Task.Run(() => db.ReadReceipt(row.Receipt.RequestId))
            ?? throw new ShopException("الفاتورة دي مش موجودة.")));
    }
    private async void OpenSettings(object sender, RoutedEventArgs e)
    {
        if (busy || !Show(SettingsView, SettingsTab)) return;
        // Settings inputs are reloaded from current values each time the page opens.
        ReceiptStoreNameInput.Text = StoreName;
        await RefreshPrinter();
        RefreshBackup();
    }
    private async void SaveReceiptStoreName(object sender, RoutedEventArgs e)
    {
        if (!session.IsManager || busy) return;
        var name = ReceiptStoreNameInput.Text;
        await Run(async () =>
        {
            await Task.Run(() => db.SaveReceiptStoreName(name, session));
            // The shown name is the trimmed input.
            StoreName = name.Trim();
            ReceiptStoreNameInput.Text = StoreName;
            Changed(nameof(StoreName));
            SetStatus("تم حفظ اسم المحل. هيظهر على الإيصالات الجديدة.");
        });
    }
    private async Task RefreshPrinter()
    {
        try
        {
            var settings = await Task.Run(db.Printer);
            // Paper widths are fixed at 58 and 80.
            PaperWidth.ItemsSource = new[] { 58, 80 };
            PaperWidth.SelectedItem = settings.Width;
            PrinterQueue.ItemsSource = await ReceiptPrinter.Queues();
            PrinterQueue.SelectedItem = settings.Queue;
            // Drawer values are set as invariant-culture strings, the same form SavePrinter parses
            // back.
            DrawerMode.SelectedValue = ((int)settings.DrawerMode).ToString(System.Globalization.CultureInfo.InvariantCulture);
            DrawerPort.ItemsSource = ReceiptPrinter.SerialPorts();
            DrawerPort.Text = settings.DrawerPort;
            DrawerBaud.SelectedValue = settings.DrawerBaudRate.ToString(System.Globalization.CultureInfo.InvariantCulture);
            DrawerPin.SelectedValue = settings.DrawerPin.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception error) { ShowError(error); }
    }
    private async void SavePrinter(object sender, RoutedEventArgs e)
    {
        // Every field must be valid; NumberStyles.None accepts only plain digits, without sign or
        // whitespace.
        if (!session.IsManager || PrinterQueue.SelectedItem is not string name ||
            PaperWidth.SelectedItem is not int width ||
            !int.TryParse(DrawerMode.SelectedValue?.ToString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var drawerMode) ||
            !int.TryParse(DrawerBaud.SelectedValue?.ToString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var drawerBaud) ||
            !int.TryParse(DrawerPin.SelectedValue?.ToString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var drawerPin))
        { SetStatus("اختار طابعة ومقاس ورق الأول.", true); return; }
        var drawerPort = DrawerPort.Text.Trim();
        // Serial drawer mode needs a port name.
        if (drawerMode == (int)CashDrawerMode.Serial && drawerPort.Length == 0)
        { SetStatus("اختار منفذ USB/COM لدرج الكاشير.", true); return; }
        await Run(async () =>
        {
            await Task.Run(() => db.SavePrinter(new(name, width,
                (CashDrawerMode)drawerMode, drawerPort, drawerBaud, drawerPin)));
            SetStatus("تم حفظ إعدادات الطابعة ودرج الكاشير.");
        });
    }
    private async void Backup(object sender, RoutedEventArgs e)
    {
        if (!session.IsManager || busy) return;
        // The default file name includes the current date and time.
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "DalleRio backup (*.smbackup)|*.smbackup", FileName = $"DalleRio-{DateTime.Now:yyyy-MM-dd-HHmm}.smbackup", DefaultExt = ".smbackup" };
        if (dialog.ShowDialog(this) != true) return;
        await Run(async () => { await Task.Run(() => db.CreateBackup(dialog.FileName)); SetStatus("تم حفظ النسخة الاحتياطية في " + dialog.FileName + "."); });
    }
    private void RefreshBackup()
    {
        var settings = backups.Settings;
        BackupDestination.Text = settings.Destination;
        // Three cases: no success yet shows the last error or a default notice; success without an
        // error shows the last success; both show the last success and the failure.
        BackupStatus.Text = settings.LastSuccess is null
            ? settings.LastError ?? "لم يتم إنشاء نسخة تلقائية بعد."
            : settings.LastError is null
                ? "آخر نسخة ناجحة: " + settings.LastSuccess
                : "آخر نسخة ناجحة: " + settings.LastSuccess + " · فشل آخر محاولة: " + settings.LastError;
        BackupStatus.Foreground = settings.LastError is null ? (Brush)FindResource("Muted") : (Brush)FindResource("Danger");
    }
    private void ChooseBackupFolder(object sender, RoutedEventArgs e)
    {
        if (!session.IsManager) return;
        using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "اختار مجلد النسخ التلقائي" };
        // Only fills the text box; nothing is stored until SaveBackupSettings.
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            BackupDestination.Text = dialog.SelectedPath;
    }
    private async void SaveBackupSettings(object sender, RoutedEventArgs e)
    {
        if (!session.IsManager || busy) return;
        var destination = BackupDestination.Text;
        await Run(async () =>
        {
            await Task.Run(() => backups.Configure(destination));
            RefreshBackup(); SetStatus("تم حفظ إعدادات النسخ التلقائي.");
        });
    }
    private async void RunAutomaticBackup(object sender, RoutedEventArgs e)
    {
        if (!session.IsManager || busy) return;
        await Run(async () =>
        {
            var result = await backups.RunNowAsync();
            RefreshBackup();
            // The result's LastError decides between the success and failure message.
            SetStatus(result.LastError is null ? "تم حفظ النسخة التلقائية." : "تعذر حفظ النسخة التلقائية.", result.LastError is not null);
        });
    }
    private async void Restore(object sender, RoutedEventArgs e)
    {
        if (!session.IsManager || busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "DalleRio backup (*.smbackup;*.sqlite)|*.smbackup;*.sqlite", CheckFileExists = true };
        // Restore needs a file and a confirmation; RestoreBackup returns where it saved a copy of
        // the current data.
        if (dialog.ShowDialog(this) != true || !Confirm("الاستعادة هترجّع بيانات المحل وصلاحيات الموظفين من النسخة المختارة. هنحفظ نسخة من البيانات الحالية الأول. تكمل؟")) return;
        await Run(async () =>
        {
            var currentBackup = await Task.Run(() => db.RestoreBackup(dialog.FileName, session));
            StoreName = await Task.Run(db.ReceiptStoreName);
            ReceiptStoreNameInput.Text = StoreName;
            Changed(nameof(StoreName));
            // Restored data makes the open cart, page positions and history filter meaningless, so
            // all are reset.
            ClearCart(); catalogPage = inventoryPage = 0; ReceiptSearch.Clear(); historyPages.Clear(); historyPages.Add(long.MaxValue); historyNumber = null;
            await RefreshProductFilters(); await RefreshCatalog(); await RefreshInventory(); await RefreshHeldCount(); await RefreshPrinter();
            SetStatus("تمت الاستعادة. نسخة البيانات السابقة في " + currentBackup + ".");
        });
    }
    private void ChangeActivation(object sender, RoutedEventArgs e)
    {
        // A non-empty cart needs confirmation because it is discarded, not held.
        if (!session.IsManager || busy || HasCart && !Confirm("علّق الفاتورة الحالية لو محتاجها. تكمل تغيير التفعيل؟")) return;
        var activation = new ActivationWindow(licenses);
        if (Ask(activation))
        {
            // The cart is cleared before Close so the Closing handler does not ask a second time.
            ClearCart();
            MessageBox.Show(this, "تم حفظ المفتاح. افتح DalleRio تاني لبدء العمل باسم المحل المرخّص.", "DalleRio", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            Close();
        }
    }

    private void ChangeManagerPassword(object sender, RoutedEventArgs e)
    {
        if (!session.IsManager || busy) return;
        if (AccessDialogs.ChangeManagerPassword(this, db, session)) SetStatus("تم تغيير كلمة سر المدير.");
    }

    private async void OpenHome(object sender, RoutedEventArgs e) => await NavigateBusiness(BusinessArea.Home, HomeTab);
    private async void OpenPurchases(object sender, RoutedEventArgs e) => await NavigateBusiness(BusinessArea.Purchases, PurchasesTab);
    private async void OpenCash(object sender, RoutedEventArgs e) => await NavigateBusiness(BusinessArea.Cash, CashTab);
    private async void OpenEmployees(object sender, RoutedEventArgs e) => await NavigateBusiness(BusinessArea.Employees, EmployeesTab);
    private async void OpenAccounting(object sender, RoutedEventArgs e) => await NavigateBusiness(BusinessArea.Accounting, AccountingTab);
    private async void OpenReports(object sender, RoutedEventArgs e) => await NavigateBusiness(BusinessArea.Reports, ReportsTab);
    /// <summary>
    /// One shared OperationsView shows several areas; the tab button selects the access check and
    /// which area opens.
    /// </summary>
    private async Task NavigateBusiness(BusinessArea area, Button tab)
    {
        if (busy || !Show(OperationsView, tab)) return;
        await OperationsView.Open(area);
    }

    /// <summary>
    /// Switches to a view if the tab's section is allowed: shows exactly that view, marks the tab
    /// as current through its Tag and resets the status line. Returns false when access is denied,
    /// and callers then stop.
    /// </summary>
    private bool Show(FrameworkElement view, Button tab)
    {
        if (!session.CanAccess(navigation.Single(item => item.Button == tab).Section)) return false;
        CashierView.Visibility = view == CashierView ? Visibility.Visible : Visibility.Collapsed;
        InventoryView.Visibility = view == InventoryView ? Visibility.Visible : Visibility.Collapsed;
        HistoryView.Visibility = view == HistoryView ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility = view == SettingsView ? Visibility.Visible : Visibility.Collapsed;
        OperationsView.Visibility = view == OperationsView ? Visibility.Visible : Visibility.Collapsed;
        foreach (var current in navigation.Select(item => item.Button)) current.Tag = current == tab ? "Current" : null;
        // Only the cashier view shows a ready message; other views start with an empty status.
        SetStatus(view == CashierView ? "جاهز للبيع" : "");
        return true;
    }
    /// <summary>
    /// Runs an operation with busy held: a call made while busy returns without running, errors go
    /// to the status line, and busy is cleared even on failure.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy) return; busy = true;
        try { await action(); }
        catch (Exception error) { ShowError(error); }
        finally { busy = false; }
    }
    /// <summary>
    /// Shows a modal window owned by this window and holds dialogOpen while it is open, so scans,
    /// shortcuts and timers ignore input; only an explicit true result counts as accepted.
    /// </summary>
    private bool Ask(Window window)
    {
        dialogOpen = true; window.Owner = this;
        try { return window.ShowDialog() == true; }
        finally { dialogOpen = false; }
    }
    /// <summary>
    /// The default answer is No, so pressing Enter does not confirm.
    /// </summary>
    private bool Confirm(string message) => MessageBox.Show(this, message, "DalleRio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == MessageBoxResult.Yes;
    private void ShowError(Exception error) => SetStatus(App.Describe(error), true);
    private void SetStatus(string message, bool error = false)
    {
        Status.Text = message;
        Status.Foreground = (Brush)FindResource(error ? "Danger" : "Muted");
        UpdateWorkspaceStatus();
        // Raises a live-region event so screen readers announce status changes.
        UIElementAutomationPeer.FromElement(Status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
    private void UpdateWorkspaceStatus()
    {
        // The status strip stays hidden over the operations view, and elsewhere shows only when
        // there is a message or a print result.
        WorkspaceStatus.Visibility = OperationsView.Visibility != Visibility.Visible &&
                                     (Status.Text.Length > 0 || PrintStatus.Visibility == Visibility.Visible)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> values)
    {
        // Clear then add one at a time, raising a notification per item instead of swapping the
        // collection the UI is bound to.
        collection.Clear(); foreach (var value in values) collection.Add(value);
    }
    private void Changed(params string[] names)
    {
        // Raises one PropertyChanged per name so bindings re-read each derived property.
        foreach (var name in names) PropertyChanged?.Invoke(this, new(name));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
