/*
 * Issues and checks store licenses as three-part tokens made of a fixed prefix, the Base64URL JSON
 * license and a Base64URL P-256 signature over those exact JSON bytes. Sign validates the fields
 * before signing. Verify checks the signature first, then deserializes the license, revalidates it
 * and matches its device code. CreateVerifier builds the key that Verify needs from an SPKI DER
 * public key.
 */
using System;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalleRio.Core;

/// <summary>
/// Store license data covered by the publisher's signature.
/// </summary>
public sealed record StoreLicense(
    string DeviceCode,
    Guid StoreId,
    string StoreName,
    int Version = 1);

/// <summary>
/// Verifies and creates portable store licenses.
/// </summary>
public static class Licensing
{
    private const string Prefix = "SM1";
    /// <summary>
    /// Verify checks this length before any splitting or decoding, so oversized input is refused
    /// cheaply.
    /// </summary>
    public const int MaximumTokenLength = 4096;

    /// <summary>
    /// Computes the stable device code used in a store license.
    /// </summary>
    public static string DeviceCode(string source, Guid deviceId)
    {
        byte[] input = Encoding.UTF8.GetBytes($"DalleRio/device/v1/{source}/{deviceId:D}");
        using SHA256 sha256 = SHA256.Create();
        // SHA-256 yields 32 bytes, which BitConverter renders as 95 characters like "AB-CD-...";
        // removing the dashes leaves 64 uppercase hex digits, the form IsDeviceCode accepts.
        return BitConverter.ToString(sha256.ComputeHash(input)).Replace("-", "");
    }

    /// <summary>
    /// Imports the .NET P-256 public key from an SPKI DER public key.
    /// </summary>
    public static ECDsa CreateVerifier(byte[] publicKey)
    {
        AsnReader outer = new(publicKey, AsnEncodingRules.DER);
        AsnReader key = outer.ReadSequence();
        AsnReader algorithm = key.ReadSequence();
        // The algorithm sequence must name the EC public-key algorithm followed by the P-256
        // curve, in that order.
        if (algorithm.ReadObjectIdentifier() != "1.2.840.10045.2.1" ||
            algorithm.ReadObjectIdentifier() != "1.2.840.10045.3.1.7")
        {
            throw new CryptographicException("Expected an ECDSA P-256 public key.");
        }

        algorithm.ThrowIfNotEmpty();
        // For P-256 the uncompressed point is 65 bytes: a 0x04 marker, 32 bytes of X and 32 bytes
        // of Y, with no unused bits.
        byte[] bits = key.ReadBitString(out int ignored);
        key.ThrowIfNotEmpty();
        outer.ThrowIfNotEmpty();
        if (ignored != 0 || bits.Length != 65 || bits[0] != 4)
        {
            throw new CryptographicException("Invalid P-256 public key.");
        }

        ECDsa verifier = ECDsa.Create();
        try
        {
            verifier.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint
                {
                    X = bits.Skip(1).Take(32).ToArray(),
                    Y = bits.Skip(33).ToArray()
                }
            });
            return verifier;
        }
        catch
        {
            // When the import fails, the key is disposed here, so the caller owns the returned
            // object only on success.
            verifier.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates a P-256 IEEE P1363 signature over the UTF-8 JSON
    /// representation of <paramref name="license"/>.
    /// </summary>
    public static string Sign(StoreLicense license, ECDsa issuer)
    {
        // Validating before signing means every token issued here also passes the field checks in
        // Verify.
        if (!Valid(license) || issuer.KeySize != 256)
        {
            throw new ArgumentException("Invalid store license or signing key.");
        }

        byte[] document = JsonSerializer.SerializeToUtf8Bytes(license);
        byte[] signature = issuer.SignData(document, HashAlgorithmName.SHA256);
        // A P1363 P-256 signature is r and s at 32 bytes each, which is the same length Verify
        // insists on.
        if (signature.Length != 64)
        {
            throw new CryptographicException("Expected a P1363 ECDSA signature.");
        }

        return $"{Prefix}.{Encode(document)}.{Encode(signature)}";
    }

    /// <summary>
    /// Verifies a license bound to the exact <paramref name="deviceCode"/>.
    /// Returns <c>null</c> for every invalid, tampered, malformed, or wrong
    /// device token. No network or operating-system clock is consulted.
    /// </summary>
    public static StoreLicense? Verify(
        string? token, string deviceCode, ECDsa verifier)
    {
        if (token is null ||
            string.IsNullOrWhiteSpace(token) ||
            token.Length > MaximumTokenLength ||
            verifier.KeySize != 256)
        {
            return null;
        }

        string[] segments = token.Trim().Split('.');
        if (segments.Length != 3 || segments[0] != Prefix)
        {
            return null;
        }

        try
        {
            byte[] document = Decode(segments[1]);
            byte[] signature = Decode(segments[2]);
            // The signature covers the raw decoded bytes, so the JSON is parsed only after it is
            // proven to come from the key.
            if (signature.Length != 64 ||
                !verifier.VerifyData(document, signature, HashAlgorithmName.SHA256))
            {
                return null;
            }

            StoreLicense? license = JsonSerializer.Deserialize<StoreLicense>(document);
            // The comparison is ordinal and case-sensitive, so the lowercase form of a code that
            // DeviceCode emits in uppercase does not match.
            return license is not null && Valid(license) &&
                   string.Equals(license.DeviceCode, deviceCode, StringComparison.Ordinal)
                ? license
                : null;
        }
        catch (Exception exception) when (
            exception is FormatException or CryptographicException or
                         JsonException)
        {
            // Decoding, verification and deserialization failures all become null instead of
            // reaching the caller.
            return null;
        }
    }

    public static bool IsDeviceCode(string value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// A license passes only at version 1 with a non-empty store id, a 64-hex-digit device code and
    /// a non-blank store name of at most 100 characters without control characters.
    /// </summary>
    private static bool Valid(StoreLicense license) =>
        license.Version == 1 &&
        license.StoreId != Guid.Empty &&
        IsDeviceCode(license.DeviceCode) &&
        !string.IsNullOrWhiteSpace(license.StoreName) &&
        license.StoreName.Length <= 100 &&
        !license.StoreName.Any(char.IsControl);

    /// <summary>
    /// This is Base64URL without padding. For example, a 64-byte signature gives 88 Base64
    /// characters, and trimming the two '=' leaves 86.
    /// </summary>
    private static string Encode(byte[] data) =>
        Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static byte[] Decode(string value)
    {
        byte[] data = Convert.FromBase64String(
            value.Replace('-', '+').Replace('_', '/')
                .PadRight((value.Length + 3) / 4 * 4, '='));
        // Re-encoding must reproduce the input exactly, so only one spelling of each byte sequence
        // is accepted.
        if (Encode(data) != value)
        {
            throw new FormatException("Invalid Base64URL.");
        }

        return data;
    }
}
