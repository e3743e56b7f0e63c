/*
 * Lists, creates or updates, and soft-deletes time-window price rules, each operation in its own
 * read-committed unit of work. Validate requires each rule to target exactly one of a product or a
 * category, and to carry exactly one of a price list or a discount percentage. It also checks the
 * day and minute ranges before any transaction opens. UpsertAsync confirms each referenced entity
 * exists, copies the input onto a new or loaded rule through Apply, and builds the result with
 * ToDtoAsync before committing. ListAsync reuses ToDtoAsync for every stored rule.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

public sealed class TimedPriceRuleService
{
    private readonly IUnitOfWork _uow;
    private readonly ITimedPriceRuleRepository _rules;
    private readonly IProductRepository _products;
    private readonly ICategoryRepository _categories;
    private readonly IPriceListRepository _priceLists;
    private readonly ILogger<TimedPriceRuleService> _logger;

    public TimedPriceRuleService(IUnitOfWork uow, ITimedPriceRuleRepository rules,
        IProductRepository products, ICategoryRepository categories,
        IPriceListRepository priceLists, ILogger<TimedPriceRuleService> logger)
    {
        _uow = uow;
        _rules = rules;
        _products = products;
        _categories = categories;
        _priceLists = priceLists;
        _logger = logger;
    }

    /// <summary>
    /// Read-only: the transaction is always rolled back in finally and never committed. Each rule
    /// costs up to three repository lookups in ToDtoAsync. Exceptions are not caught here; they
    /// reach the caller after the rollback.
    /// </summary>
    public async Task<Result<IReadOnlyList<TimedPriceRuleDto>>> ListAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            var list = new List<TimedPriceRuleDto>();
            var rules = await _rules.ListAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            foreach (var r in rules)
                list.Add(await ToDtoAsync(r, ct).ConfigureAwait(continueOnCapturedContext: false));
            return Result.Success<IReadOnlyList<TimedPriceRuleDto>>(list);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    public async Task<Result<TimedPriceRuleDto>> UpsertAsync(Guid? id, TimedPriceRuleInput input, CancellationToken ct = default)
    {
        // Validation runs before BeginAsync, so invalid input returns without opening or rolling
        // back a transaction.
        var validationError = Validate(input);
        if (validationError != null) return Result.Failure<TimedPriceRuleDto>(validationError);
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
        // Each of these stays default unless the matching input id has a value, and is read only
        // when referenceGiven is true for it.
        Guid productGuid = default;
        Guid categoryGuid = default;
        Guid priceListGuid = default;
        try
        {
            bool referenceGiven;
            if (input.ProductId.HasValue)
            {
                productGuid = input.ProductId.GetValueOrDefault();
                referenceGiven = true;
            }
            else
            {
                referenceGiven = false;
            }
            // A product id that is given must exist. FailAsync rolls back before returning the
            // validation error. referenceGiven is reused for each of the three optional references.
            if (referenceGiven && (await _products.GetByIdAsync(productGuid, ct).ConfigureAwait(continueOnCapturedContext: false)) == null)
                return await FailAsync("Ürün bulunamadı.", ct).ConfigureAwait(continueOnCapturedContext: false);
            if (input.CategoryId.HasValue)
            {
                categoryGuid = input.CategoryId.GetValueOrDefault();
                referenceGiven = true;
            }
            else
            {
                referenceGiven = false;
            }
            if (referenceGiven && (await _categories.GetByIdAsync(categoryGuid, ct).ConfigureAwait(continueOnCapturedContext: false)) == null)
                return await FailAsync("Kategori bulunamadı.", ct).ConfigureAwait(continueOnCapturedContext: false);
            // Validate requires exactly one of price list or discount, so this lookup runs only
            // for price-list rules.
            if (input.PriceListId.HasValue)
            {
                priceListGuid = input.PriceListId.GetValueOrDefault();
                referenceGiven = true;
            }
            else
            {
                referenceGiven = false;
            }
            if (referenceGiven && (await _priceLists.GetByIdAsync(priceListGuid, ct).ConfigureAwait(continueOnCapturedContext: false)) == null)
                return await FailAsync("Fiyat listesi bulunamadı.", ct).ConfigureAwait(continueOnCapturedContext: false);
            TimedPriceRule rule;
            // With an id, the stored rule is loaded and overwritten, and an unknown id gives
            // NotFound rather than a validation error. Without an id, a new rule is inserted.
            if (id.HasValue)
            {
                var ruleId = id.GetValueOrDefault();
                var existing = await _rules.GetByIdAsync(ruleId, ct).ConfigureAwait(continueOnCapturedContext: false);
                if (existing == null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                    return Result.Failure<TimedPriceRuleDto>(Error.NotFound("Saatli fiyat kuralı"));
                }
                rule = existing;
                Apply(rule, input);
                await _rules.UpdateAsync(rule, ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                rule = new TimedPriceRule();
                Apply(rule, input);
                await _rules.InsertAsync(rule, ct).ConfigureAwait(continueOnCapturedContext: false);
            }
            // The DTO is built before CommitAsync, so its name lookups read inside the same
            // transaction as the write.
            var dto = await ToDtoAsync(rule, ct).ConfigureAwait(continueOnCapturedContext: false);
            await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            return Result.Success<TimedPriceRuleDto>(dto);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is rolled back with CancellationToken.None
            // and logged. The caller gets a generic unexpected error that does not include the
            // input.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            LoggerExtensions.LogError(_logger, ex, "Saatli fiyat kuralı kaydedilemedi.", Array.Empty<object>());
            return Result.Failure<TimedPriceRuleDto>(Error.Unexpected("Saatli fiyat kuralı kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Checks that the rule exists first, so a missing rule yields NotFound. The removal itself is
    /// delegated to SoftDeleteAsync and then committed.
    /// </summary>
    public async Task<Result<Guid>> DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            var existing = await _rules.GetByIdAsync(id, ct).ConfigureAwait(continueOnCapturedContext: false);
            if (existing == null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
                return Result.Failure<Guid>(Error.NotFound("Saatli fiyat kuralı"));
            }
            await _rules.SoftDeleteAsync(id, ct).ConfigureAwait(continueOnCapturedContext: false);
            await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            return Result.Success(id);
        }
        catch (Exception ex)
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
            LoggerExtensions.LogError(_logger, ex, "Saatli fiyat kuralı silinemedi: {Id}", new object[1] { id });
            return Result.Failure<Guid>(Error.Unexpected("Saatli fiyat kuralı silinemedi."));
        }
    }

    /// <summary>
    /// Returns the first failing check as an Error, or null when every check passes. The checks run
    /// in the order shown, so only one message is ever reported.
    /// </summary>
    internal static Error? Validate(TimedPriceRuleInput i)
    {
        if (string.IsNullOrWhiteSpace(i.Name) || i.Name.Trim().Length > 60)
            return Error.Validation("Kural adı zorunlu (en fazla 60 karakter).");
        // DaysMask must be a non-zero 7-bit value, 1 through 127 (127 = 2^7 − 1); both 0 and 128
        // fail.
        if (i.DaysMask < 1 || i.DaysMask > 127) return Error.Validation("En az bir gün seçilmeli.");
        bool startOutOfRange;
        if (i.StartMinute < 0 || i.StartMinute > 1439)
            startOutOfRange = true;
        else
            startOutOfRange = false;
        // Minutes must lie in 0..1439, which is 00:00 to 23:59. Start and end must differ, but
        // start may be greater than end, so 1320 to 360 passes.
        if (startOutOfRange || i.EndMinute < 0 || i.EndMinute > 1439 || i.StartMinute == i.EndMinute)
            return Error.Validation("Saat aralığı geçersiz (başlangıç ve bitiş farklı olmalı).");
        // Comparing the two HasValue flags enforces exactly one: both set, or both null, fails.
        if (i.ProductId.HasValue == i.CategoryId.HasValue)
            return Error.Validation("Kural ya bir ürüne ya bir kategoriye uygulanmalı.");
        if (i.PriceListId.HasValue == i.DiscountPercent.HasValue)
            return Error.Validation("Kural ya fiyat listesi ya yüzde indirim içermeli.");
        if (i.DiscountPercent.HasValue)
        {
            var percent = i.DiscountPercent.GetValueOrDefault();
            // The percent must be above 0 and at most 100, with no more than two decimals. So 12.5
            // passes, 0 fails, and 12.345 fails because decimal.Round gives 12.34, which differs
            // from the input.
            if (percent <= 0m || percent > 100m || decimal.Round(percent, 2) != percent)
                return Error.Validation("İndirim yüzdesi 0 ile 100 arasında olmalı (en fazla iki ondalık).");
        }
        return null;
    }

    /// <summary>
    /// Copies every input field onto the rule, trimming the name. Id is never set here, so an
    /// update keeps the rule's existing key.
    /// </summary>
    private static void Apply(TimedPriceRule rule, TimedPriceRuleInput i)
    {
        rule.Name = i.Name.Trim();
        rule.DaysMask = i.DaysMask;
        rule.StartMinute = i.StartMinute;
        rule.EndMinute = i.EndMinute;
        rule.ProductId = i.ProductId;
        rule.CategoryId = i.CategoryId;
        rule.PriceListId = i.PriceListId;
        rule.DiscountPercent = i.DiscountPercent;
        rule.IsActive = i.IsActive;
    }

    /// <summary>
    /// Rolls back the open transaction and returns the message as a validation error; used when a
    /// referenced entity is missing.
    /// </summary>
    private async Task<Result<TimedPriceRuleDto>> FailAsync(string message, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
        return Result.Failure<TimedPriceRuleDto>(Error.Validation(message));
    }

    /// <summary>
    /// A reference that no longer resolves gives a null name in the DTO rather than a failure; the
    /// ids themselves are passed through unchanged.
    /// </summary>
    private async Task<TimedPriceRuleDto> ToDtoAsync(TimedPriceRule r, CancellationToken ct)
    {
        string? productName = null;
        if (r.ProductId.HasValue)
        {
            var productId = r.ProductId.GetValueOrDefault();
            productName = (await _products.GetByIdAsync(productId, ct).ConfigureAwait(false))?.Name;
        }
        string? categoryName = null;
        if (r.CategoryId.HasValue)
        {
            var categoryId = r.CategoryId.GetValueOrDefault();
            categoryName = (await _categories.GetByIdAsync(categoryId, ct).ConfigureAwait(false))?.Name;
        }
        string? priceListName = null;
        if (r.PriceListId.HasValue)
        {
            var priceListId = r.PriceListId.GetValueOrDefault();
            priceListName = (await _priceLists.GetByIdAsync(priceListId, ct).ConfigureAwait(false))?.Name;
        }
        return new TimedPriceRuleDto(r.Id, r.Name, r.DaysMask, r.StartMinute, r.EndMinute,
            r.ProductId, productName, r.CategoryId, categoryName, r.PriceListId, priceListName,
            r.DiscountPercent, r.IsActive);
    }
}
