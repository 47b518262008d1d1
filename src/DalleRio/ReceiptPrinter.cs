/*
 * Prints sales receipts to a chosen Windows print queue and opens a cash drawer, either through
 * that queue or over a serial port. Receipts are laid out as a WPF FlowDocument whose page height
 * is measured from its own content, within the ranges the code allows. A print ticket is then
 * negotiated with the driver so that the paper matches the roll width. Every print and drawer job
 * waits on one shared semaphore, so jobs run one at a time. Each job's work runs on its own STA
 * thread through Sta.
 */
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Linq;
using DalleRio.Core;

namespace DalleRio;

static class ReceiptPrinter
{
    /// <summary>
    /// Shared by Print and OpenDrawer so that a receipt and a drawer command never reach the
    /// hardware at the same time.
    /// </summary>
    static readonly SemaphoreSlim Queue = new(1);

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string name, out nint printer, nint defaults);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinter", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int StartDocPrinter(nint printer, int level, ref DocInfo document);

    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
    static extern bool StartPagePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
    static extern bool WritePrinter(nint printer, byte[] data, int length, out int written);

    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
    static extern bool EndPagePrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
    static extern bool EndDocPrinter(nint printer);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    static extern bool ClosePrinter(nint printer);

    /// <summary>
    /// Laid out like the Win32 DOC_INFO_1 structure, which StartDocPrinter reads when level 1 is
    /// passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DocInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DocumentName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string OutputFile;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DataType;
    }

    /// <summary>
    /// Runs on an STA thread and returns the full names of local and connected queues, which Send
    /// later matches against the saved setting.
    /// </summary>
    public static Task<string[]> Queues() =>
        Sta(() =>
        {
            using var server = new LocalPrintServer();
            using var queues = server.GetPrintQueues(
                [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
            var names = new List<string>();
            foreach (var queue in queues)
                using (queue) names.Add(queue.FullName);
            // A queue can appear both as local and as a connection, so duplicates are removed
            // without regard to case before sorting.
            return names
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value)
                .ToArray();
        });

    /// <summary>
    /// Queued behind any running job. Exceptions from layout or printing reach the caller through
    /// the awaited task, and the semaphore is still released.
    /// </summary>
    public static async Task Print(Receipt receipt, PrinterSettings settings)
    {
        await Queue.WaitAsync();
        try { await Sta(() => Send(receipt, settings)); }
        finally { Queue.Release(); }
    }

    internal static string[] SerialPorts() =>
        SerialPort.GetPortNames().OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();

    public static async Task OpenDrawer(PrinterSettings settings)
    {
        // Returns before taking the semaphore, so a disabled drawer never waits behind a print
        // job.
        if (settings.DrawerMode == CashDrawerMode.Disabled) return;
        await Queue.WaitAsync();
        try { await Sta(() => SendDrawer(settings)); }
        finally { Queue.Release(); }
    }

    /// <summary>
    /// Returns true only so that it fits Sta's Func&lt;T&gt;. Any failure surfaces as an exception.
    /// </summary>
    static bool SendDrawer(PrinterSettings settings)
    {
        // Fixed command bytes, with the configured drawer pin placed as the third byte.
        byte[] command = [0x1B, 0x70, (byte)settings.DrawerPin, 0x19, 0xFA];
        if (settings.DrawerMode == CashDrawerMode.Serial)
        {
            // Serial mode needs a port name. The line is opened 8N1 at the configured baud rate,
            // with one-second timeouts so a missing device cannot block forever.
            if (settings.DrawerPort.Length == 0)
                throw new ShopException("اختار منفذ USB/COM لدرج الكاشير.");
            using var port = new SerialPort(settings.DrawerPort, settings.DrawerBaudRate,
                Parity.None, 8, StopBits.One) { ReadTimeout = 1000, WriteTimeout = 1000 };
            port.Open();
            port.Write(command, 0, command.Length);
            port.BaseStream.Flush();
            return true;
        }
        // In printer mode the same bytes go to the receipt queue through the spooler.
        if (settings.Queue.Length == 0)
            throw new ShopException("اختار طابعة الإيصالات قبل فتح درج RJ11.");
        SendRaw(settings.Queue, command);
        return true;
    }

    /// <summary>
    /// Each spooler step is paired with a finally, so page, document and printer handles are closed
    /// even when a write fails.
    /// </summary>
    static void SendRaw(string printerName, byte[] data)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
            throw new ShopException($"ويندوز مش قادر يفتح طابعة درج الكاشير: {printerName}.");
        try
        {
            // The RAW data type makes the spooler hand the bytes to the device unchanged, without
            // driver rendering.
            var document = new DocInfo { DocumentName = "DalleRio cash drawer", DataType = "RAW" };
            if (StartDocPrinter(printer, 1, ref document) == 0)
                throw new ShopException("تعذر إرسال أمر فتح درج الكاشير للطابعة.");
            try
            {
                if (!StartPagePrinter(printer)) throw new ShopException("تعذر بدء أمر فتح درج الكاشير للطابعة.");
                // A partial write counts as a failure, so the drawer is never left with a
                // truncated command.
                if (!WritePrinter(printer, data, data.Length, out var written) || written != data.Length)
                    throw new ShopException("الطابعة لم تقبل أمر فتح درج الكاشير.");
            }
            finally { EndPagePrinter(printer); EndDocPrinter(printer); }
        }
        finally { ClosePrinter(printer); }
    }

    /// <summary>
    /// Finds the configured queue, checks its status, lays out the receipt against that queue's
    /// capabilities, and writes it through an XPS writer.
    /// </summary>
    static bool Send(Receipt receipt, PrinterSettings settings)
    {
        if (settings.Queue.Length == 0) throw new ShopException("اختار طابعة الإيصالات في الإعدادات.");
        using var server = new LocalPrintServer();
        using var queues = server.GetPrintQueues(
            [EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
        PrintQueue? queue = null;
        foreach (var candidate in queues)
        {
            // Keeps the first case-insensitive name match and disposes every other enumerated
            // queue at once. Only the kept queue is disposed by the using below.
            if (queue is null && string.Equals(
                candidate.FullName, settings.Queue, StringComparison.OrdinalIgnoreCase))
                queue = candidate;
            else candidate.Dispose();
        }
        using var selected = queue ?? throw new ShopException("طابعة الإيصالات المختارة مش موجودة في ويندوز.");
        // Refresh updates the status flags before they are checked, so a printer that went offline
        // since enumeration is rejected.
        selected.Refresh();
        if (selected.IsOffline || selected.IsOutOfPaper || selected.IsInError || selected.IsPaused)
            throw new ShopException("الطابعة مش جاهزة. راجع الاتصال والورق.");
        var (document, ticket) = PrepareDocument(receipt, selected, settings.Width);
        PrintQueue.CreateXpsDocumentWriter(selected)
            .Write(((IDocumentPaginatorSource)document).DocumentPaginator, ticket);
        return true;
    }

    /// <summary>
    /// Runs in two passes. The first measures the content at roll width and asks the driver for a
    /// page of that height. Then the content is measured again at the width and margins the driver
    /// actually grants, and the ticket is renegotiated if the height changed. It returns a document
    /// sized to the final ticket.
    /// </summary>
    internal static (FlowDocument Document, PrintTicket Ticket) PrepareDocument(
        Receipt receipt, PrintQueue printer, int millimeters)
    {
        // Only 58 and 80 mm rolls are accepted, since the width limits below are computed from
        // this value.
        if (millimeters is not (58 or 80)) throw new ShopException("اختار مقاس ورق 58 أو 80 مم.");
        // Converts millimetres to 96-DPI device-independent units. For example, 80 gives 7680 /
        // 25.4 ≈ 302.36 and 58 gives ≈ 219.21.
        double rollWidth = millimeters * 96 / 25.4;
        // Starts from the user's ticket, then the queue default, then an empty ticket.
        var original = printer.UserPrintTicket ?? printer.DefaultPrintTicket ?? new PrintTicket();
        using var capabilities = printer.GetPrintCapabilitiesAsXml(original);
        // If the driver lists a paper size close to the roll, it is merged into the ticket.
        // Otherwise the unchanged ticket is used, and the width falls back to the computed roll
        // width.
        var supported = SupportedMedia(XDocument.Load(capabilities), millimeters);
        var media = supported is null
            ? original
            : printer.MergeAndValidatePrintTicket(original, supported).ValidatedPrintTicket;
        double width = media.PageMediaSize?.Width ?? rollWidth;
        if (supported is null) width = rollWidth;
        CheckWidth(width, rollWidth);
        // The printable area of the chosen paper decides the margins. Content laid out outside it
        // would be clipped.
        var area = printer.GetPrintCapabilities(media).PageImageableArea;
        var image = Padding(area, width);
        var document = CreateAutoDocument(receipt, width, image);
        // Asks for exactly the measured content height, in portrait and without scaling, so the
        // receipt is not shrunk or split onto a second page.
        var requested = new PrintTicket
        {
            PageMediaSize = new PageMediaSize(width, document.PageHeight),
            PageOrientation = PageOrientation.Portrait,
            PageScalingFactor = 100
        };
        var merged = printer.MergeAndValidatePrintTicket(media, requested);
        var ticket = merged.ValidatedPrintTicket;
        // The driver may have adjusted the size, so the width and margins are read back from the
        // validated ticket and the layout is measured again.
        area = printer.GetPrintCapabilities(ticket).PageImageableArea;
        width = ticket.PageMediaSize?.Width ?? width;
        CheckWidth(width, rollWidth);
        image = Padding(area, width);
        var snapshot = CreateAutoDocument(receipt, width, image);
        // A second renegotiation is done only when the new margins change the measured height. It
        // is done once, not repeated until stable.
        if (snapshot.PageHeight != document.PageHeight)
        {
            document = snapshot;
            requested = new PrintTicket
            {
                PageMediaSize = new PageMediaSize(width, document.PageHeight),
                PageOrientation = PageOrientation.Portrait,
                PageScalingFactor = 100
            };
            merged = printer.MergeAndValidatePrintTicket(ticket, requested);
            ticket = merged.ValidatedPrintTicket;
            area = printer.GetPrintCapabilities(ticket).PageImageableArea;
            width = ticket.PageMediaSize?.Width ?? width;
            CheckWidth(width, rollWidth);
            image = Padding(area, width);
        }
        // If the printable area spans the document height with equal top and bottom offsets, to
        // within 2 units, the document's own height is used in place of the driver's rounded
        // value.
        double pageHeight = ticket.PageMediaSize?.Height ?? document.PageHeight;
        if (area is not null && Math.Abs(area.OriginHeight * 2 + area.ExtentHeight - document.PageHeight)
            < 2) pageHeight = document.PageHeight;
        // A page under 100 units tall, or a printable area more than 2 units wider than the paper,
        // means the driver did not take the custom size.
        if (pageHeight < 100
            || area is not null && area.ExtentWidth > width + 2)
            throw new ShopException("تعريف الطابعة مش بيقبل مقاس الورق ده. اضبط مقاس الرول من إعدادات طابعة ويندوز.");
        return (CreateDocument(receipt, width, pageHeight, image), ticket);
    }

    static void CheckWidth(double actual, double roll)
    {
        // Accepts widths from 12 mm narrower to 1 mm wider than the roll. For an 80 mm roll
        // (302.36) that is 1152 / 25.4 ≈ 45.35 below and ≈ 3.78 above, so from about 257.0 to
        // 306.1.
        if (actual < roll - 12 * 96 / 25.4 || actual > roll + 96 / 25.4)
            throw new ShopException("تعريف الطابعة مش بيقبل مقاس الورق ده. اضبط مقاس الرول من إعدادات طابعة ويندوز.");
    }

    /// <summary>
    /// Adds 4 units of padding inside the printable area on every side. For example, with width
    /// 302.36, origin 10 and extent 280, the margins are left 14, top (origin height) + 4, right
    /// 302.36 − 10 − 280 + 4 = 16.36, and bottom 4. The right margin is never under 4.
    /// </summary>
    static Thickness Padding(PageImageableArea? area, double width) => new(
        (area?.OriginWidth ?? 0) + 4,
        (area?.OriginHeight ?? 0) + 4,
        Math.Max(4, width - (area?.OriginWidth ?? 0) - (area?.ExtentWidth ?? width) + 4),
        4);

    /// <summary>
    /// Reads the driver's capabilities XML and picks the PageMediaSize option nearest the roll
    /// width. It returns a one-feature ticket holding that option, or null when none fits.
    /// </summary>
    internal static PrintTicket? SupportedMedia(XDocument capabilities, int millimeters)
    {
        XNamespace psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
        // Matches by suffix, so the feature is found whatever namespace prefix the driver uses.
        var feature = capabilities.Root?.Elements(psf + "Feature")
            .FirstOrDefault(element =>
                ((string?)element.Attribute("name"))?.EndsWith(":PageMediaSize", StringComparison.Ordinal) == true);
        // Reads a scored property as an invariant-culture number. A missing or unparsable value
        // gives 0, and the filter below then drops that option.
        double value(XElement element, string name)
        {
            var property = element.Elements(psf + "ScoredProperty")
                .FirstOrDefault(property =>
                    ((string?)property.Attribute("name"))?.EndsWith(":" + name, StringComparison.Ordinal) == true);
            return double.TryParse(property?.Element(psf + "Value")?.Value,
                NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }
        // Sizes are in microns. For 80 mm, options from 68000 to 81000 wide with a positive height
        // qualify. The one nearest 80000 wins, and on a tie the shortest height wins.
        var option = feature?.Elements(psf + "Option")
            .Select(element => new
            {
                Element = element,
                Width = value(element, "MediaSizeWidth"),
                Height = value(element, "MediaSizeHeight")
            })
            .Where(size => size.Width >= (millimeters - 12) * 1000
                && size.Width <= (millimeters + 1) * 1000
                && size.Height > 0)
            .OrderBy(size => Math.Abs(size.Width - millimeters * 1000))
            .ThenBy(size => size.Height)
            .FirstOrDefault();
        if (option is null) return null;
        // Copies the root's namespace declarations, so that prefixed names inside the copied
        // option still resolve when the ticket is parsed.
        var document = new XDocument(
            new XElement(psf + "PrintTicket", new XAttribute("version", "1"),
                capabilities.Root!.Attributes().Where(attribute => attribute.IsNamespaceDeclaration),
                new XElement(psf + "Feature", feature!.Attributes(),
                    new XElement(option.Element))));
        // The stream is rewound after saving, because PrintTicket reads from the current position.
        using var stream = new MemoryStream();
        document.Save(stream);
        stream.Position = 0;
        return new PrintTicket(stream) { PageOrientation = PageOrientation.Portrait };
    }
    /// <summary>
    /// Lays the receipt out on a provisional 1150-unit page, then sums the measured height of each
    /// block to set the real page height.
    /// </summary>
    internal static FlowDocument CreateAutoDocument(Receipt receipt, double pageWidth, Thickness padding)
    {
        var document = CreateDocument(receipt, pageWidth, 1150, padding);
        // Starts from the vertical padding plus 2 units of slack, so the content does not spill
        // onto a second page by rounding.
        double used = padding.Top + padding.Bottom + 2;
        foreach (var block in document.Blocks.OfType<BlockUIContainer>())
        {
            var element = (FrameworkElement)block.Child;
            // Measures at the fixed block width with unlimited height, so text wrapping is
            // included in the height.
            element.Measure(new Size(element.Width, double.PositiveInfinity));
            used += element.DesiredSize.Height + block.Margin.Top + block.Margin.Bottom;
        }
        // Rounded up, then kept between 250 and 1150 units. Content taller than 1150 still gets a
        // 1150 page.
        document.PageHeight = Math.Min(
            Math.Max(Math.Ceiling(used), 250),
            1150);
        return document;
    }
    /// <summary>
    /// Builds the receipt as a single column of fixed-width blocks: a header, one grid per item,
    /// then the totals and footer.
    /// </summary>
    internal static FlowDocument CreateDocument(
        Receipt receipt, double pageWidth, double pageHeight, Thickness padding)
    {
        var font = new FontFamily("Segoe UI");
        // The width left inside the margins. The add helper gives this width to every block, so
        // the blocks line up with the item grid's columns.
        double printableWidth = pageWidth - padding.Left - padding.Right;
        var document = new FlowDocument
        {
            FlowDirection = FlowDirection.LeftToRight,
            FontFamily = font,
            FontSize = 10.6667,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = padding,
            ColumnWidth = Math.Max(40, pageWidth),
            ColumnGap = 0
        };
        // The optional bottom value sets the spacing after a block. CreateAutoDocument includes it
        // in the height.
        void add(FrameworkElement content, double bottom = 0)
        {
            content.Width = printableWidth;
            document.Blocks.Add(new BlockUIContainer(content) { Margin = new Thickness(0, 0, 0, bottom) });
        }
        TextBlock text(string text, double size = 10.6667, bool medium = false)
        {
            // Within each line, runs of whitespace collapse to one space while line breaks are
            // kept. Arabic text runs right to left, and digits are shown in European form.
            var block = new TextBlock
            {
                Text = string.Join("\n", text.Split('\n').Select(line => string.Join(
                    " ", line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))),
                FlowDirection = FlowDirection.RightToLeft,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Left,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = font,
                FontSize = size,
                FontWeight = medium ? FontWeights.Medium : FontWeights.Normal,
                Foreground = Brushes.Black
            };
            NumberSubstitution.SetSubstitution(block, NumberSubstitutionMethod.European);
            return block;
        }
        // A DownOnly Viewbox shrinks a number that is too wide for its cell instead of wrapping
        // it, and never enlarges it.
        Viewbox number(string text, double size = 10.6667) => new()
        {
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                FlowDirection = FlowDirection.LeftToRight,
                FontFamily = font,
                FontSize = size,
                FontWeight = FontWeights.Normal,
                Foreground = Brushes.Black
            }
        };
        // Places the currency label and the formatted amount side by side, then shrinks the pair
        // as a whole to fit.
        Viewbox amount(long amount)
        {
            var value = new StackPanel { Orientation = Orientation.Horizontal };
            var currency = text("ج.م.", 10);
            currency.Margin = new Thickness(0, 0, 3, 0);
            value.Children.Add(currency);
            value.Children.Add(new TextBlock
            {
                Text = Money.Format(amount),
                FontSize = 14,
                FontFamily = font,
                FontWeight = FontWeights.Normal,
                Foreground = Brushes.Black,
                FlowDirection = FlowDirection.LeftToRight
            });
            return FitToWidth(value);
        }
        var storeName = text(receipt.StoreName, 16, true);
        storeName.HorizontalAlignment = HorizontalAlignment.Center;
        storeName.TextAlignment = TextAlignment.Center;
        storeName.Margin = new Thickness(0, 0, 0, 3);
        var subtitle = text("إيصال بيع", 10);
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        subtitle.Margin = new Thickness(0, 0, 0, 7);
        var invoice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            FlowDirection = FlowDirection.RightToLeft
        };
        var invoiceLabel = text("فاتورة", 10);
        invoiceLabel.Margin = new Thickness(3, 0, 0, 0);
        invoice.Children.Add(invoiceLabel);
        // Pads the receipt number to at least four digits, so 7 prints as #0007.
        invoice.Children.Add(number("#" + receipt.Number.ToString("D4", CultureInfo.InvariantCulture),
            10));
        // The store name, subtitle, invoice and date row, payment and time row, and column
        // headings form a single block followed by 5 units of space.
        add(new StackPanel
        {
            Children =
            {
                storeName,
                subtitle,
                PairRow(FitToWidth(invoice), number(
                    receipt.SoldAt.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    10), 0.52),
                PairRow(
                    text(receipt.Payment.Method == PaymentMethod.Cash
                        ? "الدفع: كاش" : "الدفع: فيزا", 10),
                    number(receipt.SoldAt.ToString("HH:mm", CultureInfo.InvariantCulture),
                        10), 0.52),
                Divider(6, 5),
                ItemsGrid(text("الصنف", 10), FitToWidth(text("الكمية", 9.3333)),
                    FitToWidth(text("السعر", 9.3333)),
                    FitToWidth(text("المبلغ", 9.3333))),
                Divider(5, 0)
            }
        }, 5);
        foreach (var item in receipt.Items)
        {
            // When the name ends in a number with a unit word, or in a package word, that part
            // moves onto a second line. The whitespace before it is dropped, because the match
            // replaces it.
            add(ItemsGrid(
                text(Regex.Replace(item.Name.Trim(),
                    @"\s+((?:\d+(?:[.,]\d+)?\s*(?:لتر|كيلو|كجم|جم|مل))|علبة|عبوة)$",
                    "\n$1"), 10.6667),
                number(item.Quantity.ToString("N0", CultureInfo.InvariantCulture),
                    10.6667),
                number(Money.Format(item.UnitPrice), 10.6667),
                number(Money.Format(item.Total), 10.6667)), 9);
        }
        var total = new StackPanel
        {
            Children =
            {
                Divider(0, 6),
                PairRow(text("الإجمالي", 13.3333), amount(receipt.Total), 0.55)
            }
        };
        // Card payments show only the total. Cash adds the amount received, a retained-change row
        // only when it is positive, and the change given back, whose label depends on whether any
        // change was retained.
        if (receipt.Payment.Method == PaymentMethod.Cash)
        {
            total.Children.Add(PairRow(
                text("المبلغ المستلم", 10.6667),
                number(Money.Format(receipt.Payment.Tendered), 10.6667), 0.42));
            long retained = receipt.Payment.RetainedChange;
            if (retained > 0) total.Children.Add(PairRow(
                text("باقي تركه العميل", 10.6667), number(Money.Format(retained), 10.6667), 0.42));
            total.Children.Add(PairRow(text(
                    retained > 0 ? "الباقي المردود" : "الباقي للعميل", 10.6667),
                number(Money.Format(receipt.Change), 10.6667), 0.42));
        }
        int count = receipt.Items.Count;
        long quantity = receipt.Items.Sum(item => item.Quantity);
        // Counts from 3 to 10 take the first word form, and all other counts, including 1 and 11
        // and above, take the second.
        var summary = text($"{count} {(count >= 3 && count <= 10 ? "أصناف" : "صنف")} · " +
                          $"{quantity} {(quantity >= 3 && quantity <= 10 ? "قطع" : "قطعة")}",
                          9.3333);
        summary.HorizontalAlignment = HorizontalAlignment.Center;
        var footer = text("شكرًا لزيارتكم", 10);
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        footer.Margin = new Thickness(0, 5, 0, 0);
        total.Children.Add(Divider(6, 6));
        total.Children.Add(summary);
        total.Children.Add(footer);
        add(total);
        return document;
    }

    /// <summary>
    /// Shrinks content to fit the width it is given and never scales it up, so long headings stay
    /// on one line.
    /// </summary>
    internal static Viewbox FitToWidth(UIElement content) => new()
    {
        Child = content,
        StretchDirection = StretchDirection.DownOnly,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// Four star-sized columns, read from left to right: amount 0.23, price 0.19, quantity 0.12,
    /// name 0.46. The name therefore sits on the right, as suits right-to-left text.
    /// </summary>
    internal static Grid ItemsGrid(FrameworkElement name, FrameworkElement quantity,
        FrameworkElement price, FrameworkElement amount)
    {
        var grid = new Grid();
        foreach (var width in new[] { 0.23, 0.19, 0.12, 0.46 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(width, GridUnitType.Star)
            });
        // The add order sets the column, since each element's column is the child count before it
        // is added. Amount goes to column 0, and the name to column 3.
        foreach (var element in new[] { amount, price, quantity, name })
        {
            int column = grid.Children.Count;
            element.VerticalAlignment = VerticalAlignment.Top;
            // The name gets a 3-unit gap on its left. The other cells get 2 units on their right.
            element.Margin = new Thickness(
                column == 3 ? 3 : 0, 0,
                column == 3 ? 0 : 2, 0);
            if (column == 2) element.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }
        return grid;
    }

    /// <summary>
    /// Two columns, with the value on the left taking valueShare of the width and the label on the
    /// right taking the rest.
    /// </summary>
    internal static Grid PairRow(FrameworkElement label, FrameworkElement value, double valueShare = 0.42)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(valueShare, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - valueShare, GridUnitType.Star) });
        value.VerticalAlignment = VerticalAlignment.Top;
        label.HorizontalAlignment = HorizontalAlignment.Right;
        label.Margin = new Thickness(5, 0, 0, 0);
        Grid.SetColumn(label, 1);
        grid.Children.Add(value);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>
    /// A 0.6-unit black rule, with the given space above and below.
    /// </summary>
    internal static Border Divider(double top, double bottom) => new()
    {
        Height = 0.6,
        Background = Brushes.Black,
        Margin = new Thickness(0, top, 0, bottom)
    };

    /// <summary>
    /// WPF elements and the System.Printing objects are created and used on this one new STA
    /// thread. Its result or exception is handed back through the task.
    /// </summary>
    static Task<T> Sta<T>(Func<T> work)
    {
        // Continuations run asynchronously, so awaiting code does not resume on the printing
        // thread.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { result.SetResult(work()); }
            catch (Exception error) { result.SetException(error); }
        })
        { IsBackground = true, Name = "DalleRio printing" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return result.Task;
    }
}
