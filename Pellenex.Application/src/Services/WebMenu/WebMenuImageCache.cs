using System.Collections.Concurrent;
using System.Security.Cryptography;
using Pellenex.Application.Abstractions;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>
/// Memoizes per-<c>(productId, image_version)</c> hashing of product images, so
/// <see cref="WebMenuPublisher"/>'s hash-first per-image publish doesn't re-stream every image. The key folds in the
/// product's <c>image_version</c>, so a changed image yields a fresh entry and an unchanged
/// one a cache hit. Process-local, never persisted.
/// </summary>
public sealed class WebMenuImageCache
{
    // (productId, image_version) → ref, or null when the product has no usable image.
    private readonly ConcurrentDictionary<(Guid ProductId, int Version), WebMenuImageRef?> _items = new();

    /// <summary>Hash + measure a product's image, or <c>null</c> when absent / too big / disallowed. Cached by
    /// <c>(productId, imageVersion)</c>; a new <paramref name="imageVersion"/> for a product invalidates that product's older
    /// entries first.</summary>
    public async Task<WebMenuImageRef?> GetAsync(IProductImageStore store, Guid productId, int imageVersion, CancellationToken ct)
    {
        // A version of zero or below returns "no image" without opening the store, and nothing is
        // cached for it.
        if (imageVersion <= 0) return null; // unversioned → never memoize
        if (_items.TryGetValue((productId, imageVersion), out var cached)) return cached;

        WebMenuImageRef? result = null;
        var resp = await store.OpenAsync(productId, ct).ConfigureAwait(false);
        if (resp is (var stream, var ctype))
        {
            await using (stream)
            {
                // 409600 bytes = 400 × 1024, the same cap WebMenuPublisher applies to uploaded
                // bytes.
                if (IsAllowedType(ctype) && stream.Length is > 0 and <= WebMenuLimits.MaxImageBytes)
                {
                    // Lowercase 64-char hex. WebMenuPublisher compares it to its own uppercase
                    // hash case-insensitively.
                    var sha = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false)).ToLowerInvariant();
                    result = new WebMenuImageRef(productId, sha, ctype, stream.Length);
                }
            }
        }

        // Evict this product's older-version entries, then store (a null = confirmed no image under this version).
        foreach (var key in _items.Keys.Where(k => k.ProductId == productId && k.Version != imageVersion).ToList())
            _items.TryRemove(key, out _);
        // A null is stored too, so a product without a usable image is not reopened until its
        // version changes or Forget runs.
        _items[(productId, imageVersion)] = result;
        return result;
    }

    /// <summary>Drops every cached entry for a product.</summary>
    public void Forget(Guid productId)
    {
        foreach (var key in _items.Keys.Where(k => k.ProductId == productId).ToList())
            _items.TryRemove(key, out _);
    }

    /// <summary>
    /// Exact match only: "image/JPEG" or a type with parameters counts as disallowed.
    /// </summary>
    public static bool IsAllowedType(string? contentType) =>
        contentType is "image/jpeg" or "image/png" or "image/webp";
}
