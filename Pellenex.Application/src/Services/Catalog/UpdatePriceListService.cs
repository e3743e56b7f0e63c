/*
 * Updates a price list's name, currency, default flag and active flag in one ReadCommitted unit of
 * work. Request-level checks run before the transaction opens. Rules on the stored list follow: a
 * default list cannot be deactivated or lose its default flag directly, and names must be unique
 * ignoring case under Turkish rules. Making this list default clears the flag on every other
 * default list loaded, inside the same transaction. FailAsync rolls back before returning a
 * failure, and exceptions roll back and become a generic error.
 */
using System.Data;
using System.Globalization;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Fiyat listesi adını/para birimini/varsayılan-pasif bayraklarını değiştirir. Varsayılan liste
/// pasifleştirilemez — başka liste varsayılan yapılırsa eski varsayılanın bayrağı otomatik
/// kaldırılır.
/// </summary>
public sealed class UpdatePriceListService
{
    private static readonly CultureInfo TrCulture = new("tr-TR");
    private readonly IUnitOfWork _uow;
    private readonly IPriceListRepository _lists;
    private readonly ILogger<UpdatePriceListService> _logger;

    public UpdatePriceListService(IUnitOfWork uow, IPriceListRepository lists, ILogger<UpdatePriceListService> logger)
    {
        _uow = uow;
        _lists = lists;
        _logger = logger;
    }

    public async Task<Result<PriceList>> ExecuteAsync(
        Guid id, string name, string currency, bool isDefault, bool isActive, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<PriceList>(Error.Validation("Fiyat listesi adı zorunlu"));

        var trimmedName = name.Trim();
        // A blank currency falls back to "TRY"; any other value is trimmed and uppercased, so "
        // usd " becomes "USD". No further format check is applied.
        var trimmedCurrency = string.IsNullOrWhiteSpace(currency) ? "TRY" : currency.Trim().ToUpperInvariant();
        // This checks only the request. The state of the stored list is checked after it is
        // loaded.
        if (isDefault && !isActive)
            return Result.Failure<PriceList>(Error.Validation("Pasif liste varsayılan olamaz"));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var list = await _lists.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (list is null) return await FailAsync<PriceList>(Error.NotFound("Fiyat listesi"), ct);
            // Runs before the next check, so a default list sent with isActive false gets this
            // message even if isDefault is also false.
            if (list.IsDefault && !isActive)
                return await FailAsync<PriceList>(Error.Validation("Varsayılan liste pasifleştirilemez"), ct);

            // Varsayılan listenin bayrağı doğrudan kaldırılamaz; başka bir liste varsayılan yapılmalıdır.
            if (list.IsDefault && !isDefault)
                return await FailAsync<PriceList>(Error.Validation("Varsayılanı kaldırmak yerine başka bir listeyi varsayılan yapın"), ct);

            var all = await _lists.ListAsync(ct).ConfigureAwait(false);
            if (all.Any(x => x.Id != id && string.Compare(x.Name, trimmedName, TrCulture, CompareOptions.IgnoreCase) == 0))
                return await FailAsync<PriceList>(Error.Validation("Bu isimde fiyat listesi zaten var"), ct);

            if (isDefault)
            {
                // Other defaults are cleared before this list is saved. Because everything runs
                // inside the transaction, a later failure rolls these updates back too.
                foreach (var other in all.Where(x => x.Id != id && x.IsDefault))
                {
                    other.IsDefault = false;
                    await _lists.UpdateAsync(other, ct).ConfigureAwait(false);
                }
            }

            list.Name = trimmedName;
            list.Currency = trimmedCurrency;
            list.IsDefault = isDefault;
            list.IsActive = isActive;
            await _lists.UpdateAsync(list, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(list);
        }
        catch (Exception ex)
        {
            // The rollback uses CancellationToken.None so it runs even after cancellation, and it
            // happens before the error is logged.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Fiyat listesi güncellenirken hata: {Id}", id);
            return Result.Failure<PriceList>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Every failure found after BeginAsync goes through here, so the transaction is rolled back
    /// rather than left open.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }
}
