/*
 * Uploads or removes a product image and records the product's new image version. Both public
 * methods delegate to `RunAsync`. Inside one ReadCommitted transaction, `RunAsync` loads the
 * product, saves or deletes the stored image, then writes the new version and commits. Upload
 * raises the version by one from its current value, and clearing resets it to 0.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Bir ürünün resmini yükler (<c>SetAsync</c>) veya kaldırır (<c>ClearAsync</c>) ve ürünün
/// <c>ImageVersion</c> değerini günceller.
/// </summary>
public sealed class SetProductImageService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IProductImageStore _store;
    private readonly ILogger<SetProductImageService> _logger;

    public SetProductImageService(
        IUnitOfWork uow,
        IProductRepository products,
        IProductImageStore store,
        ILogger<SetProductImageService> logger)
    {
        _uow = uow;
        _products = products;
        _store = store;
        _logger = logger;
    }

    /// <returns>Yeni <c>ImageVersion</c>.</returns>
    public Task<Result<int>> SetAsync(Guid id, Stream content, string? contentType, CancellationToken ct = default)
        => RunAsync(id, isClear: false, content, contentType, ct);

    /// <summary>
    /// Passes null content. `RunAsync` reads `content` only when `isClear` is false.
    /// </summary>
    public Task<Result<int>> ClearAsync(Guid id, CancellationToken ct = default)
        => RunAsync(id, isClear: true, null, null, ct);

    private async Task<Result<int>> RunAsync(Guid id, bool isClear, Stream? content, string? contentType, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var product = await _products.GetByIdAsync(id, ct).ConfigureAwait(false);
            // Only a missing product is rejected here; the product's `IsDeleted` flag is not
            // checked.
            if (product is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<int>(Error.NotFound("Ürün"));
            }

            int newVersion;
            if (isClear)
            {
                await _store.DeleteAsync(id, ct).ConfigureAwait(false);
                // Version trace: 3 on upload becomes 4; after a clear it is 0, and the next upload
                // makes it 1.
                newVersion = 0;
            }
            else
            {
                // The null-forgiving operator means `SetAsync` callers must supply a stream; a
                // null would be passed straight to the store.
                await _store.SaveAsync(id, content!, contentType, ct).ConfigureAwait(false);
                newVersion = product.ImageVersion + 1;
            }

            // Runs only after the store call has returned, so a failed save or delete leaves the
            // version unchanged.
            await _products.SetImageVersionAsync(id, newVersion, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Ürün resmi {Mode}: {Id} v{Version}", isClear ? "silindi" : "güncellendi", id, newVersion);
            return Result.Success(newVersion);
        }
        catch (Exception ex)
        {
            // Any failure, including store or commit errors, is logged and returned as a generic
            // error after a rollback that ignores `ct`.
            _logger.LogError(ex, "Ürün resmi işlenirken hata: {Id}", id);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<int>(Error.UnexpectedGeneric());
        }
    }
}
