using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Logo upload validation: ≤512 KB, media type on the PNG/JPEG/WebP allow-list, and the real
/// bytes must match the claim (no polyglots). The returned string is the CANONICAL media type the
/// caller stores as qr-logo.ct — the serving handler maps ct→extension and never stats/streams
/// unknown types. (Go: validateQrMenuLogoUpload + qurMenuDetectImageType.)
/// </summary>
public static class QrMenuLogoCheck
{
    /// <summary>
    /// 524288 bytes. A file of exactly this size passes, because the check below is strictly
    /// greater-than.
    /// </summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>Stable error code the page handler maps to 413 (read before a Validation 400) in B1.</summary>
    public const string TooLargeCode = "payload_too_large";

    public static Result<string> Validate(byte[]? data, string? contentType)
    {
        // Null and zero-length uploads are rejected before the size check.
        if (data == null || data.Length == 0)
            return Result.Failure<string>(Error.Validation("Logo dosyası boş."));
        if (data.Length > MaxBytes)
            return Result.Failure<string>(new Error(TooLargeCode, "Logo en fazla 512 KB olabilir."));

        // Drops parameters and folds case, so "Image/PNG; foo=1" becomes "image/png".
        var ct = (contentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
        var detected = Detect(data);
        if (ct is not ("image/png" or "image/jpeg" or "image/webp"))
            return Result.Failure<string>(Error.Validation("Logo PNG, JPEG veya WebP olmalı."));
        // Detect returns null for unrecognised bytes, which never equals an allowed type, so
        // unknown content fails here.
        if (detected != ct)
            return Result.Failure<string>(Error.Validation("Dosya içeriği belirtilen resim türüyle uyuşmuyor."));
        // Returns the normalised type, not the raw header value.
        return Result.Success(ct);
    }

    /// <summary>Go qurMenuDetectImageType: magic-byte sniff → canonical media type, or null for unknown bytes.</summary>
    public static string? Detect(byte[] d) =>
        d.Length >= 4 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47 ? "image/png"
        : d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF ? "image/jpeg"
        : d.Length >= 12 && d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46
          && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50 ? "image/webp"
        : null;
}
