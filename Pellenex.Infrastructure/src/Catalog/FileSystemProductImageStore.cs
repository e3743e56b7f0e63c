using System.Linq;
using Pellenex.Application.Abstractions;
using Microsoft.Extensions.Configuration;

namespace Pellenex.Infrastructure.Catalog;

// IProductImageStore dosya tabanlı uygulaması: ürün görsellerini sunucunun diskinde
// Images:RootPath altına yazar (ayar yoksa ortak uygulama verisi klasörü kullanılır).
//
// Ürün id'sine göre grupluyor: her üründen en fazla bir dosya, biçim olarak içerik-tipinden
// türeyen uzantıda (.jpg/.png/.webp). Yazma diğer ürünleri etkilemiyor; dosya adı sabit üretildiğine
// göre (ID+ext, kullanıcı girdisi yok) path-traversal imkansız.
internal sealed class FileSystemProductImageStore : IProductImageStore
{
    private readonly string _root;

    /// <summary>
    /// A whitespace-only Images:RootPath counts as unset and falls back to the common application
    /// data folder.
    /// </summary>
    public FileSystemProductImageStore(IConfiguration configuration)
    {
        var cfg = configuration["Images:RootPath"];
        _root = string.IsNullOrWhiteSpace(cfg)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "images")
            : cfg!;
    }

    private static string? ExtForContentType(string contentType) => contentType switch
    {
        "image/jpeg" => ".jpg",
        "image/png" => ".png",
        "image/webp" => ".webp",
        _ => null,
    };

    private static string ContentTypeForExt(string ext) => ext switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".webp" => "image/webp",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// An unsupported content type throws before anything on disk is touched, so the existing image
    /// stays in place.
    /// </summary>
    public async Task SaveAsync(Guid productId, Stream content, string contentType, CancellationToken ct = default)
    {
        var ext = ExtForContentType(contentType)
                  ?? throw new InvalidOperationException("Desteklenmeyen resim tipi: " + contentType);
        // The new image is written to a temporary file first; old files are only replaced once the
        // copy has completed, so a failed copy leaves the existing image in place.
        Directory.CreateDirectory(_root);

        // Dosya adı sadece ürünün id'sini kullanıyor — kullanıcı girdisi yok.
        var path = Path.Combine(_root, productId + ext);
        var tmp = Path.Combine(_root, "." + productId.ToString("N") + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // FileMode.Create truncates an existing file, and FileShare.None makes other opens of it
            // fail until the write ends.
            await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                await content.CopyToAsync(fs, ct).ConfigureAwait(false);
        }
        catch
        {
            File.Delete(tmp);
            throw;
        }

        // Eski biçim kalmış olabilir (PNG → JPG). Tüm uzantılar silinip temiz bir dosya yazılıyor.
        foreach (var old in Directory.EnumerateFiles(_root, productId + ".*"))
        {
            if (!string.Equals(old, path, StringComparison.Ordinal))
                File.Delete(old);
        }

        File.Move(tmp, path, overwrite: true);
    }

    public Task<(Stream Stream, string ContentType)?> OpenAsync(Guid productId, CancellationToken ct = default)
    {
        if (!Directory.Exists(_root))
            return Task.FromResult<(Stream, string)?>(null);

        // SaveAsync leaves at most one file per id, so the first match is the image.
        var path = Directory.EnumerateFiles(_root, productId + ".*").FirstOrDefault();
        if (path is null)
            return Task.FromResult<(Stream, string)?>(null);

        // The caller owns the returned stream and must dispose it.
        Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var contentType = ContentTypeForExt(Path.GetExtension(path));
        return Task.FromResult<(Stream, string)?>((stream, contentType));
    }

    /// <summary>
    /// A missing folder or missing file is a no-op, not an error.
    /// </summary>
    public Task DeleteAsync(Guid productId, CancellationToken ct = default)
    {
        if (Directory.Exists(_root))
        {
            foreach (var path in Directory.EnumerateFiles(_root, productId + ".*"))
                File.Delete(path);
        }
        return Task.CompletedTask;
    }
}
