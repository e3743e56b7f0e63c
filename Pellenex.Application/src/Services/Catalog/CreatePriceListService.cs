/*
 * Creates a price list and, when asked, makes it the only default, all within one read-committed
 * unit of work. A blank name or an inactive default is rejected before the transaction opens.
 * Existing lists are loaded once and serve two purposes: the Turkish case-insensitive
 * duplicate-name check, and finding the current defaults to demote. Because both happen in the
 * same transaction as the insert, the demotion and the insert commit or roll back together.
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

public sealed class CreatePriceListService
{
    private static readonly CultureInfo TrCulture = new("tr-TR");
    private readonly IUnitOfWork _uow;
    private readonly IPriceListRepository _lists;
    private readonly ILogger<CreatePriceListService> _logger;

    public CreatePriceListService(IUnitOfWork uow, IPriceListRepository lists, ILogger<CreatePriceListService> logger)
    {
        _uow = uow;
        _lists = lists;
        _logger = logger;
    }

    public async Task<Result<PriceList>> ExecuteAsync(string name, string currency, bool isDefault,
        bool isActive = true, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Result.Failure<PriceList>(Error.Validation("Fiyat listesi adı zorunlu"));

        if (isDefault && !isActive)
            return Result.Failure<PriceList>(Error.Validation("Pasif liste varsayılan olamaz"));

        string trimmedName = name.Trim();
        // A blank currency falls back to "TRY"; otherwise it is trimmed and upper-cased, so " usd
        // " becomes "USD". No other check is made on the code.
        string text = (string.IsNullOrWhiteSpace(currency) ? "TRY" : currency.Trim().ToUpperInvariant());

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            var existing = await _lists.ListAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            // The name is compared against every stored list, whether active or not.
            if (existing.Any(x => string.Compare(x.Name, trimmedName, TrCulture, CompareOptions.IgnoreCase) == 0))
                return await FailAsync<PriceList>(Error.Validation("Bu isimde fiyat listesi zaten var"), ct);

            if (isDefault)
            {
                // Example: with A (default) and B stored, creating C as default first updates A to
                // IsDefault = false, then inserts C with IsDefault = true. If the insert or the
                // commit throws, the rollback leaves A as the default.
                foreach (var item in existing.Where(x => x.IsDefault))
                {
                    item.IsDefault = false;
                    await _lists.UpdateAsync(item, ct).ConfigureAwait(continueOnCapturedContext: false);
                }
            }

            var list = new PriceList
            {
                Name = trimmedName,
                Currency = text,
                IsDefault = isDefault,
                IsActive = isActive
            };
            await _lists.InsertAsync(list, ct).ConfigureAwait(continueOnCapturedContext: false);
            await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            LoggerExtensions.LogInformation(_logger, "Yeni fiyat listesi eklendi: {Name} ({Id})",
                new object[2] { list.Name, list.Id });
            return Result.Success(list);
        }
        catch (Exception ex)
        {
            // Rolls back before logging, with CancellationToken.None so that a cancelled ct cannot
            // stop the rollback.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            LoggerExtensions.LogError(_logger, ex, "Fiyat listesi eklenirken hata: {Name}", new object[1] { name });
            return Result.Failure<PriceList>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Shared exit for expected failures: rolls back the open transaction and wraps the error. It
    /// is called only after BeginAsync.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        return Result.Failure<T>(error);
    }
}
