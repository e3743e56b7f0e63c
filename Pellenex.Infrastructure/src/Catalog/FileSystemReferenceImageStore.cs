/*
 * Every operation runs the barcode through IsSafe before building a path. SaveAsync throws
 * ArgumentException on a bad barcode, while OpenAsync returns null and ExistsAsync returns false.
 * OpenAsync always labels the stream image/jpeg, whatever bytes the file holds.
 */
using System.Linq;
using Pellenex.Application.Abstractions;
using Microsoft.Extensions.Configuration;

namespace Pellenex.Infrastructure.Catalog;

// Denetim referans fotoğrafları: barkod başına bir JPEG dosyası, ReferenceImages:RootPath altında
// (ayar yoksa ortak uygulama verisi klasörü kullanılır).
internal sealed class FileSystemReferenceImageStore : IReferenceImageStore
{
    private readonly string _root;

    public FileSystemReferenceImageStore(IConfiguration configuration)
    {
        var cfg = configuration["ReferenceImages:RootPath"];
        // A whitespace-only value counts as unset; any other value is used as given.
        _root = string.IsNullOrWhiteSpace(cfg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "reference-images")
            : cfg!;
    }

    /// <summary>
    /// Only call after IsSafe, because the barcode goes straight into the file name.
    /// </summary>
    private string PathFor(string barcode) =>
        Path.Combine(_root, barcode + ".jpg");

    // Path-traversal'e karşı: barkod en fazla 64 karakter, yalnızca harf/rakam, `-` ve `_` içerebilir.
    private static bool IsSafe(string barcode)
        => !string.IsNullOrEmpty(barcode)
           && barcode.Length <= 64
           && barcode.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    public async Task SaveAsync(string barcode, Stream content, CancellationToken ct = default)
    {
        if (!IsSafe(barcode))
            throw new ArgumentException("Geçersiz barkod.", nameof(barcode));
        Directory.CreateDirectory(_root);
        // FileMode.Create replaces any existing photo for this barcode.
        await using var fs = new FileStream(PathFor(barcode), FileMode.Create, FileAccess.Write, FileShare.None);
        await content.CopyToAsync(fs, ct).ConfigureAwait(false);
    }

    public Task<(Stream Stream, string ContentType)?> OpenAsync(string barcode, CancellationToken ct = default)
    {
        if (!IsSafe(barcode)) return Task.FromResult<(Stream, string)?>(null);
        var path = PathFor(barcode);
        if (!File.Exists(path)) return Task.FromResult<(Stream, string)?>(null);
        // The caller owns the returned stream and must dispose it; FileShare.Read lets other
        // readers open the file meanwhile.
        return Task.FromResult<(Stream, string)?>((new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), "image/jpeg"));
    }

    public Task<bool> ExistsAsync(string barcode, CancellationToken ct = default)
        => Task.FromResult(IsSafe(barcode) && File.Exists(PathFor(barcode)));
}
