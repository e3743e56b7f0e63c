/*
 * Soft-deletes a product and each of its barcodes in one ReadCommitted transaction. System
 * products are refused before any transaction is opened, so that path needs no rollback. A missing
 * product rolls back and returns not-found. Any exception during the deletes or the commit is
 * logged, rolled back and returned as a generic unexpected error, so no barcode change outlives a
 * failed product delete.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

public sealed class DeleteProductService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IBarcodeRepository _barcodes;
    private readonly ILogger<DeleteProductService> _logger;

    public DeleteProductService(IUnitOfWork uow, IProductRepository products, IBarcodeRepository barcodes, ILogger<DeleteProductService> logger)
    {
        _uow = uow;
        _products = products;
        _barcodes = barcodes;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        // Decided from the id alone, with no repository call, so this refusal does no database
        // work.
        if (SystemProducts.IsSystem(id))
        {
            return Result.Failure<bool>(Error.Validation("Servis ücreti / kuver sistem ürünü silinemez; ayarlar ekranından kapatılır."));
        }

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var existing = await _products.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (existing is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Ürün"));
            }

            await _products.SoftDeleteAsync(id, ct).ConfigureAwait(false);

            // Barcodes are listed and then soft-deleted one at a time by id. An empty list just
            // skips the loop, and the product delete still commits.
            var barcodes = await _barcodes.ListByProductAsync(id, ct).ConfigureAwait(false);
            foreach (var barcode in barcodes)
            {
                await _barcodes.SoftDeleteAsync(barcode.Id, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Ürün silindi: {Id}", id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ürün silinirken hata: {Id}", id);
            // CancellationToken.None lets the rollback run even if ct was cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.UnexpectedGeneric());
        }
    }
}
