/*
 * Binds a license to this machine: Open builds a device code from the SMBIOS UUID or, failing
 * that, the Windows MachineGuid, and loads a publisher public key embedded as a resource. Activate
 * verifies a pasted key against both and stores it encrypted with machine-scope DPAPI. Load
 * decrypts that file and re-verifies it on every call, so both paths go through Verify.
 */
using System;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using DalleRio.Core;

namespace DalleRio;

internal sealed class LicenseService
{
    /// <summary>
    /// Extra DPAPI entropy; Protect and Unprotect must get the same bytes or stored files stop
    /// decrypting.
    /// </summary>
    private static readonly byte[] ActivationScope = Encoding.UTF8.GetBytes("DalleRio/activation/v1");
    private readonly byte[] publicKey;
    private readonly string activationPath;
    public string DeviceCode { get; }

    public LicenseService(string deviceCode, byte[] publicKey, string activationPath)
    {
        this.publicKey = publicKey;
        this.activationPath = activationPath;
        DeviceCode = deviceCode;
    }

    public static LicenseService Open()
    {
        // A build without the embedded key resource fails here, before any license can be checked.
        using var key = typeof(LicenseService).Assembly.GetManifestResourceStream("DalleRio.LicensePublicKey")
            ?? throw new ShopException("هذه النسخة تحتاج مفتاح تحقق الناشر وقت البناء. راجع تعليمات إعداد الإصدار.");
        using var raw = new MemoryStream();
        key.CopyTo(raw);
        return new LicenseService(ReadDeviceCode(), raw.ToArray(), Path.Combine(App.DataRoot, "activation.lic"));
    }

    public StoreLicense? Load()
    {
        var file = new FileInfo(activationPath);
        // A missing file, or one over 16 KiB, counts as no license and is not read.
        if (!file.Exists || file.Length > 16 * 1024) return null;
        try
        {
            // Bytes protected on another machine or corrupted throw CryptographicException, mapped
            // to null; decrypted text that fails Verify also yields null.
            var data = ProtectedData.Unprotect(File.ReadAllBytes(activationPath), ActivationScope, DataProtectionScope.LocalMachine);
            return Verify(Encoding.UTF8.GetString(data));
        }
        catch (CryptographicException) { return null; }
    }

    public StoreLicense Activate(string input)
    {
        // Verification comes before any write, so an invalid key leaves an existing activation
        // file untouched.
        var result = Verify(input)
            ?? throw new ShopException("المفتاح غير صالح للجهاز ده. ابعت كود الجهاز لصاحب البرنامج.");
        Directory.CreateDirectory(Path.GetDirectoryName(activationPath)!);
        // The encrypted key goes to a side file first and is then moved over the target, so the
        // old file is replaced only after the new one is fully written.
        var work = activationPath + ".new";
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(input.Trim()), ActivationScope, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(work, data);
        AtomicFiles.MoveReplacing(work, activationPath);
        return result;
    }

    private StoreLicense? Verify(string input)
    {
        // A verifier is created and disposed per call; no key state is kept between calls.
        using var verifier = Licensing.CreateVerifier(publicKey);
        return Licensing.Verify(input, DeviceCode, verifier);
    }

    // Uses the SMBIOS UUID (Win32_ComputerSystemProduct.UUID) first.
    // Falls through to MachineGuid when WMI/SMBIOS is unavailable or locked down.
    private static string ReadDeviceCode()
    {
        // Only WMI, COM and access errors fall through to the registry; any other exception
        // propagates.
        try
        {
            // Local WMI query with a 3-second timeout so a stalled WMI service cannot block
            // detection indefinitely.
            var scope = new ManagementScope(@"\\.\root\cimv2");
            using var query = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct"),
                new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(3), ReturnImmediately = true });
            using var rows = query.Get();
            // Each row is disposed; the first row with a usable UUID wins and is tagged "smbios".
            foreach (ManagementBaseObject row in rows)
                using (row)
                    if (TryId(row["UUID"] as string, out var smbios)) return Licensing.DeviceCode("smbios", smbios);
        }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
            or UnauthorizedAccessException) { }

        // An explicit view makes a 32-bit process on 64-bit Windows read the real MachineGuid, not
        // the redirected one.
        using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (key?.GetValue("MachineGuid") is string value && TryId(value, out var machine)) return Licensing.DeviceCode("windows", machine);
        throw new ShopException("تعذّر قراءة كود الجهاز. راجع إعدادات ويندوز مع الدعم.");
    }

    /// <summary>
    /// Rejects unparseable text and the all-zero and all-ones GUIDs, so an SMBIOS UUID of all F
    /// digits falls back to MachineGuid.
    /// </summary>
    private static bool TryId(string? value, out Guid id) =>
        Guid.TryParse(value, out id) && id != Guid.Empty && id != new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff");
}
