/*
 * Checks the licensing and input rules. A device code is derived from a source label and a machine
 * GUID. An activation token signed with a P-256 key verifies only for its own device and only
 * while unaltered. Money text is parsed into hundredths, and counts given in packaging units are
 * turned into pieces, with overflow refused.
 */
using System.Security.Cryptography;

namespace DalleRio.Core.Tests;

public class RulesTests
{
    static readonly Guid Machine = new("0f8fad5b-d9cb-469f-a165-70867728950e");
    /// <summary>
    /// Computed once from the fixed GUID, so every test compares against the same code.
    /// </summary>
    static readonly string Device = Licensing.DeviceCode("smbios", Machine);

    [Fact]
    public void DeviceCodeIsStableUpperCaseHex()
    {
        Assert.Matches("^[0-9A-F]{64}$", Device);
        Assert.Equal(Device, Licensing.DeviceCode("smbios", Machine));
        // The source label is part of the input, so the same machine gives a different code under
        // another label.
        Assert.NotEqual(Device, Licensing.DeviceCode("windows", Machine));
    }

    [Fact]
    public void ActivationKeyVerifiesThroughThePublicKeyForItsOwnDeviceOnly()
    {
        using var issuer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var licence = new StoreLicense(Device, Guid.NewGuid(), "محل النور");
        var token = Licensing.Sign(licence, issuer);
        using var verifier = Licensing.CreateVerifier(issuer.ExportSubjectPublicKeyInfo());

        Assert.Equal(licence, Licensing.Verify(token, Device, verifier));
        Assert.Null(Licensing.Verify(token, Licensing.DeviceCode("smbios", Guid.NewGuid()), verifier));
        var parts = token.Split('.');
        var document = parts[1].ToCharArray();
        // Swaps one character of the signed middle segment between A and B, so the signature no
        // longer matches and Verify returns null rather than throwing.
        document[10] = document[10] == 'A' ? 'B' : 'A';
        Assert.Null(Licensing.Verify($"{parts[0]}.{new string(document)}.{parts[2]}", Device, verifier));
        // Replacing the first three characters of the token must also be refused.
        Assert.Null(Licensing.Verify("SM2" + token[3..], Device, verifier));
    }

    [Fact]
    public void VerifierRefusesAKeyThatIsNotP256()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP384);
        Assert.Throws<CryptographicException>(() => Licensing.CreateVerifier(other.ExportSubjectPublicKeyInfo()));
    }

    [Fact]
    public void MoneyReadsArabicDigitsAndRefusesMoreThanTwoDecimals()
    {
        // Arabic-Indic digits with the Arabic decimal separator read as 15.50, stored as 1550
        // hundredths.
        Assert.True(Money.TryParse("١٥٫٥٠", out var arabic));
        Assert.Equal(1550, arabic);
        Assert.True(Money.TryParse(" 12.5 ", out var plain));
        Assert.Equal(1250, plain);
        Assert.False(Money.TryParse("15.005", out _));
        Assert.False(Money.TryParse("-3", out _));
        Assert.Equal("1,234.50", Money.Format(123450));
    }

    [Fact]
    public void PiecesNeedThePackagingTheyAreCountedIn()
    {
        // 2 outer units of 10 packs of 12, plus 3 packs of 12, plus 5 pieces: 240 + 36 + 5 = 281.
        Assert.Equal(2 * 10 * 12 + 3 * 12 + 5, StockQuantity.ToPieces(2, 3, 5, 12, 10));
        // A count in the outer unit is refused when that unit's size is null.
        Assert.Throws<ShopException>(() => StockQuantity.ToPieces(1, 0, 0, 12, null));
        Assert.Throws<ShopException>(() => StockQuantity.ToPieces(0, 2, 0, 1, null));
        // One pack past int.MaxValue / 12 would overflow an int, so it must throw rather than
        // wrap.
        Assert.Throws<ShopException>(() => StockQuantity.ToPieces(0, int.MaxValue / 12 + 1, 0, 12, null));
    }
}
