namespace Pellenex.Application.Abstractions;

/// <summary>
/// Stores comparison reference images for the self-checkout photo
/// verification, keyed by barcode (disk-backed, not committed to git).
/// </summary>
public interface IReferenceImageStore
{
    /// <summary>
    /// Unlike IProductImageStore.SaveAsync, no content type is passed in.
    /// </summary>
    Task SaveAsync(string barcode, Stream content, CancellationToken ct = default);
    /// <summary>
    /// Null when this barcode has no reference image.
    /// </summary>
    Task<(Stream Stream, string ContentType)?> OpenAsync(string barcode, CancellationToken ct = default);
    Task<bool> ExistsAsync(string barcode, CancellationToken ct = default);
}
