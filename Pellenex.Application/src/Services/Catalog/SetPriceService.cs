/*
 * Sets a product's price in one price list. It rejects a negative amount, then opens a
 * ReadCommitted transaction and checks that the product exists and is not deleted, and that the
 * list exists and is active. It then looks up the price active at the current clock time. If one
 * is found, it is updated in place; otherwise a new price valid from now is inserted. In both
 * cases the currency comes from the list. Every path after `BeginAsync` ends in either a commit or
 * a rollback, and a unique-constraint violation is reported as a conflict instead of a generic
 * error.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Bir ürünün belirli bir fiyat listesindeki geçerli fiyatını set eder (upsert).
/// Aynı liste için zaten geçerli bir fiyat varsa onu günceller, yoksa yeni kayıt oluşturur.
/// </summary>
public sealed class SetPriceService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IPriceListRepository _lists;
    private readonly IPriceRepository _prices;
    private readonly IClock _clock;
    private readonly ILogger<SetPriceService> _logger;

    public SetPriceService(
        IUnitOfWork uow,
        IProductRepository products,
        IPriceListRepository lists,
        IPriceRepository prices,
        IClock clock,
        ILogger<SetPriceService> logger)
    {
        _uow = uow;
        _products = products;
        _lists = lists;
        _prices = prices;
        _clock = clock;
        _logger = logger;
    }

    public async Task<Result<Price>> ExecuteAsync(Guid productId, Guid priceListId, decimal amount, CancellationToken ct = default)
    {
        // Zero is accepted. This check runs before the transaction opens, so no rollback is needed
        // on this path.
        if (amount < 0)
            return Result.Failure<Price>(Error.Validation("Fiyat 0'dan küçük olamaz"));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var product = await _products.GetByIdAsync(productId, ct).ConfigureAwait(false);
            if (product is null || product.IsDeleted)
                return await FailAsync<Price>(Error.NotFound("Ürün"), ct);

            var list = await _lists.GetByIdAsync(priceListId, ct).ConfigureAwait(false);
            if (list is null)
                return await FailAsync<Price>(Error.NotFound("Fiyat listesi"), ct);
            if (!list.IsActive)
                return await FailAsync<Price>(Error.Validation("Pasif listeye fiyat girilemez"), ct);

            // The same instant serves both the active-price lookup and `ValidFromUtc`, so a new
            // row is active at the very time that was checked.
            var now = _clock.UtcNow;
            var existing = await _prices.GetActiveAsync(productId, priceListId, now, ct).ConfigureAwait(false);

            Price price;
            if (existing is null)
            {
                price = new Price
                {
                    ProductId = productId,
                    PriceListId = priceListId,
                    Amount = amount,
                    Currency = list.Currency,
                    ValidFromUtc = now
                };
                await _prices.InsertAsync(price, ct).ConfigureAwait(false);
            }
            else
            {
                // The existing row keeps its `ValidFromUtc`; only the amount changes, and the
                // currency is re-synced with the list.
                existing.Amount = amount;
                existing.Currency = list.Currency;
                await _prices.UpdateAsync(existing, ct).ConfigureAwait(false);
                price = existing;
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // Logged only after the commit has succeeded.
            _logger.LogInformation("Fiyat güncellendi: {ProductId} / {PriceListId}", productId, priceListId);
            return Result.Success(price);
        }
        catch (DbException ex) when (ex.SqlState == "23505")
        {
            // SQLSTATE 23505 is PostgreSQL's unique_violation. One way to reach it is when two
            // callers both find no active price and both insert; the caller is told to retry.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<Price>(Error.Conflict("Bu ürünün fiyatı aynı anda başka bir yerden değiştirildi, tekrar deneyin"));
        }
        catch (Exception ex)
        {
            // Uses `CancellationToken.None` so the rollback still runs when the failure came from
            // `ct` being cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Fiyat güncellenirken hata: {ProductId} / {PriceListId}", productId, priceListId);
            return Result.Failure<Price>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Rolls back the open transaction and wraps the error; used for the checks that fail after
    /// `BeginAsync`.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
