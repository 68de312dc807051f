/*
 * Verifies signed license keys and decides which paid feature an export needs. TryVerify splits
 * the envelope, decodes both segments with the strict base64url helper, checks the P-256 signature
 * over the raw payload bytes, and only then parses the JSON into a LicenseInfo. LicensePolicy is
 * independent of the key and maps export settings to the first premium feature they require.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dordabex.Core;

/// <summary>Verified commercial identity.</summary>
public sealed record LicenseInfo(Guid Id, DateTimeOffset IssuedUtc);

public static class LicenseKey
{
    private const int MaxEnvelopeLength = 8 * 1024;
    /// <summary>
    /// A P-256 signature in fixed r||s form is two 32-byte values.
    /// </summary>
    private const int SignatureByteLength = 64;
    private const string EnvelopePrefix = "LV1";
    private const string P256Oid = "1.2.840.10045.3.1.7";

    /// <summary>
    /// Parses the fixed ASCII envelope v1. Invalid input never throws across this boundary.
    /// </summary>
    /// <remarks>
    /// LV1.{base64url(canonical UTF-8 JSON)}.{base64url(raw P-256 r||s)} =
    /// { "v":1,"product":"dordabex","edition":"pro","license_id":"32 hex","issued_utc":"O" }.
    /// </remarks>
    public static bool TryVerify(string? text, string publicKeyPem, out LicenseInfo? info)
    {
        info = null;
        if (string.IsNullOrEmpty(text) || text.Length > MaxEnvelopeLength) return false;
        if (string.IsNullOrWhiteSpace(publicKeyPem)) return false;
        var parts = text.Split('.');
        if (parts.Length != 3 || parts[0] != EnvelopePrefix) return false;
        if (!TryDecodeBase64Url(parts[1], out var content)
            || !TryDecodeBase64Url(parts[2], out var signature)) return false;
        if (signature.Length != SignatureByteLength) return false;
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKeyPem.AsSpan());
            var parameters = key.ExportParameters(false);
            // 32-byte coordinates together with the named P-256 curve OID confine the key to
            // P-256; a key on another curve makes this return false.
            if (parameters.Q.X is not { Length: 32 } || parameters.Q.Y is not { Length: 32 })
                return false;
            if (parameters.Curve.Oid.Value != P256Oid) return false;
            // The signature covers the exact decoded payload bytes, so the JSON is never read
            // before it is authenticated.
            if (!key.VerifyData(content, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return false;
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            int fields = 0;
            int? version = null;
            string? product = null, edition = null, idText = null, issued = null;
            // An unknown name, or a known name whose value has the wrong JSON kind, fails its when
            // clause, falls to default and rejects the key.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                fields++;
                switch (property.Name)
                {
                    case "v":
                        if (property.Value.ValueKind != JsonValueKind.Number
                            || !property.Value.TryGetInt32(out int value)) return false;
                        version = value;
                        break;
                    case "product" when property.Value.ValueKind == JsonValueKind.String:
                        product = property.Value.GetString(); break;
                    case "edition" when property.Value.ValueKind == JsonValueKind.String:
                        edition = property.Value.GetString(); break;
                    case "license_id" when property.Value.ValueKind == JsonValueKind.String:
                        idText = property.Value.GetString(); break;
                    case "issued_utc" when property.Value.ValueKind == JsonValueKind.String:
                        issued = property.Value.GetString(); break;
                    default: return false;
                }
            }
            // fields counts every property, so a repeated name pushes it above 5 and fails even
            // though the later value overwrote the earlier one.
            if (fields != 5 || version != 1 || product != "dordabex" || edition != "pro"
                || idText is null || issued is null) return false;
            // Format N requires exactly 32 hex digits, with no hyphens or braces.
            if (idText.Length != 32 || !Guid.TryParseExact(idText, "N", out var id)) return false;
            if (!DateTimeOffset.TryParseExact(issued, "O",
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var issuedAt))
                return false;
            info = new LicenseInfo(id, issuedAt);
            return true;
        }
        catch
        {
            // Any exception inside, whether from PEM import, signature checking or JSON parsing,
            // becomes false with info null.
            info = null;
            return false;
        }
    }

    /// <summary>
    /// Accepts only canonical unpadded base64url: letters A-Z and a-z, digits 0-9, '-' and '_',
    /// with no '=' characters.
    /// </summary>
    private static bool TryDecodeBase64Url(string input, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (string.IsNullOrEmpty(input)) return false;
        foreach (char c in input)
            if (!(c is >= 'A' and <= 'Z' || c is >= 'a' and <= 'z' or >= '0' and <= '9'
                or '-' or '_')) return false;
        int mod = input.Length % 4;
        // A length of 1 mod 4 cannot encode whole bytes.
        if (mod == 1) return false;
        // Restores the padding: a length of 6 (mod 2) gets two '=' characters, and a length of 7
        // gets one.
        int padding = mod == 0 ? 0 : 4 - mod;
        string padded = input.Replace('-', '+').Replace('_', '/') + new string('=', padding);
        try
        {
            bytes = Convert.FromBase64String(padded);
            // Re-encoding and comparing rejects inputs whose unused trailing bits are non-zero, so
            // each byte string has exactly one accepted text.
            string canonical = Convert.ToBase64String(bytes).TrimEnd('=')
                .Replace('+', '-').Replace('/', '_');
            return canonical == input;
        }
        catch
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }
}

public static class LicensePolicy
{
    /// <summary>
    /// The checks are ordered: OCR wins over compression, compression over multi-page, and only the
    /// first match is reported.
    /// </summary>
    public static PremiumFeature? ExportRequirement(ScanSettings settings, int pageCount)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!Enum.IsDefined(settings.Format))
            throw new ArgumentException("Неизвестный формат.", nameof(settings));
        if (pageCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(pageCount), "Page count must be positive.");
        if (settings.SearchablePdf) return PremiumFeature.Ocr;
        if (settings.CompressPdf) return PremiumFeature.PdfCompression;
        // A one-page PDF needs nothing here, while TIFF counts as multi-page at any page count.
        if ((settings.Format == ExportFormat.Pdf && pageCount > 1)
            || settings.Format == ExportFormat.Tiff) return PremiumFeature.MultiPageDocument;
        // BMP is the one format flagged as extra; any case that reaches the end needs no premium
        // feature.
        if (settings.Format == ExportFormat.Bmp) return PremiumFeature.ExtraFormats;
        return null;
    }
}
