/*
 * Activation dialog shown when no license is stored. It displays this device's code and offers to
 * copy it. It passes the typed token to LicenseService.Activate. On success it exposes the result
 * through License. On failure it shows the error in red.
 */
using System;
using System.Windows;
using DalleRio.Core;

namespace DalleRio;

public partial class ActivationWindow : Window
{
    private readonly LicenseService licenses;
    internal StoreLicense? License { get; private set; }

    internal ActivationWindow(LicenseService licenses)
    {
        InitializeComponent();
        this.licenses = licenses;
        Device.Text = licenses.DeviceCode;
        Loaded += (_, _) => Token.Focus();
    }

    private void CopyCode(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText throws a COMException, which derives from ExternalException, when
            // another process is holding the clipboard.
            Clipboard.SetText(licenses.DeviceCode);
            Status.Text = "تم نسخ كود الجهاز.";
            Status.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            ShowError("الحافظة مش متاحة دلوقتي. حدّد الكود وانسخه يدويًا.");
        }
    }

    private void Activate(object sender, RoutedEventArgs e)
    {
        try
        {
            // License is assigned before DialogResult closes the window, so the caller can read it
            // once ShowDialog returns true.
            License = licenses.Activate(Token.Text);
            DialogResult = true;
        }
        catch (Exception error)
        {
            ShowError(App.Describe(error));
        }
    }

    private void ShowError(string text)
    {
        Status.Text = text;
        Status.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
    }
}
