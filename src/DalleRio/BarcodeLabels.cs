/*
 * Shows and prints a Code 128 barcode label for a product sticker or an employee card. Show opens
 * a dialog with a 300-unit preview from CreateLabel and a print button. Printing builds a new
 * label at a width that fits the paper, then measures and arranges it by hand because it is never
 * placed in a window, and sends it to the chosen printer. CreateBarcode turns ZXing's pixel buffer
 * into a WPF bitmap, and both the preview and the printed label use that bitmap.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalleRio.Core;
using ZXing;
using ZXing.Common;

namespace DalleRio;

internal static class BarcodeLabels
{
    /// <summary>
    /// The product flag picks the titles, sizes and text wrapping for a sticker instead of a card.
    /// </summary>
    public static void Show(Window owner, string name, string code, bool product = false)
    {
        var title = product ? "باركود الصنف" : "بطاقة باركود الموظف";
        var dialog = new BusinessForm(title, 500, "BarcodeIcon") { Owner = owner };
        dialog.Add(CreateLabel(name, code, 300, product));
        dialog.Button(product ? "طباعة الملصق" : "طباعة البطاقة", () =>
        {
            try
            {
                var printer = new PrintDialog();
                if (!printer.ShowDialog().GetValueOrDefault()) return;
                // 50 mm at 96 units per inch is 50 / 25.4 × 96 ≈ 188.98 device-independent units.
                var desiredWidth = product
                    ? 188.9763779527559  // 50 mm sticker label.
                    : 300;
                // Narrows the label to the printable width when the paper is smaller than the
                // desired width.
                var width = System.Math.Min(desiredWidth, printer.PrintableAreaWidth);
                var label = CreateLabel(name, code, width, product);
                // Measuring with an unlimited height gives the height the content needs, which is
                // then checked against the page.
                label.Measure(new Size(label.Width, double.PositiveInfinity));
                if (label.DesiredSize.Height > printer.PrintableAreaHeight)
                    throw new ShopException("مساحة الطباعة أصغر من الملصق. اختار مقاس ورق أكبر من إعدادات الطابعة.");
                // Without this Arrange, a visual that is not in a window has no layout and prints
                // empty.
                label.Arrange(new Rect(label.DesiredSize));
                printer.PrintVisual(label, $"{title} · {name}");
            }
            catch (System.Exception ex)
            {
                // Errors, including the too-small-paper case, are shown over the dialog, which
                // stays open so the user can try again.
                MessageBox.Show(dialog, App.Describe(ex), title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
        dialog.AddClose();
        dialog.ShowDialog();
    }

    internal static Border CreateLabel(string name, string code, double width, bool product)
    {
        BitmapSource source;
        // ZXing throws ArgumentException for content that Code 128 cannot encode. That becomes a
        // user-facing ShopException.
        try { source = CreateBarcode(code); }
        catch (System.ArgumentException) { throw new ShopException("صيغة الباركود المسجّل ما تنفعش للطباعة."); }
        // Fill stretches the 280×60 bitmap to the label width and a fixed height.
        var barcode = new Image
        {
            Source = source,
            Height = product ? 34 : 60,
            Stretch = Stretch.Fill,
            Margin = new Thickness(0, product ? 4 : 6, 0, 3)
        };
        // Nearest-neighbour scaling keeps the bar edges sharp so scanners can read them; smoothing
        // would blur the bars.
        RenderOptions.SetBitmapScalingMode(barcode, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(barcode, product ? "باركود الصنف" : "باركود الموظف");
        var panel = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    // Product names stay on one line with an ellipsis to fit the sticker, and the
                    // tooltip still shows the full name. Employee names wrap.
                    Text = name, TextAlignment = TextAlignment.Center, ToolTip = name,
                    TextWrapping = product ? TextWrapping.NoWrap : TextWrapping.Wrap,
                    TextTrimming = product ? TextTrimming.CharacterEllipsis : TextTrimming.None,
                    FlowDirection = FlowDirection.RightToLeft,
                    Foreground = Brushes.Black, FontWeight = FontWeights.SemiBold
                },
                barcode,
                new TextBlock
                {
                    Text = code, TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Brushes.Black
                }
            }
        };
        // Left-to-right keeps the barcode and the code text from being mirrored; the name block
        // sets right-to-left itself.
        var viewer = new Border
        {
            Width = width,
            Padding = new Thickness(product ? 6 : 10),
            FlowDirection = FlowDirection.LeftToRight,
            Background = Brushes.White,
            Child = panel
        };
        return viewer;
    }

    private static BitmapSource CreateBarcode(string code)
    {
        // The margin leaves a quiet zone around the bars. PureBarcode leaves out the
        // human-readable text, because the label prints the code below the bars.
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions { Width = 280, Height = 60, Margin = 24, PureBarcode = true }
        };
        var pixels = writer.Write(code);
        // Bgra32 uses 4 bytes per pixel, so one row is Width × 4 bytes.
        return System.Windows.Media.Imaging.BitmapSource.Create(
            pixels.Width, pixels.Height, 96, 96,
            PixelFormats.Bgra32, null, pixels.Pixels, pixels.Width * 4);
    }
}
