namespace Pellenex.Application.Abstractions;

/// <summary>Stores per-product images on disk (Windows app-data by default).</summary>
public interface IProductImageStore
{
    Task SaveAsync(Guid productId, Stream content, string contentType, CancellationToken ct = default);
    /// <summary>
    /// Null when the product has no stored image; the caller disposes the returned stream.
    /// </summary>
    Task<(Stream Stream, string ContentType)?> OpenAsync(Guid productId, CancellationToken ct = default);
    Task DeleteAsync(Guid productId, CancellationToken ct = default);
}
