/*
 * Handles catalog work for the current POS branch in three ways: it sets or clears a product's
 * unavailability, reports the menu hash with the latest publication, and checks the active menu
 * for configuration problems. Every service opens a ReadCommitted unit of work. Read-only paths
 * end it with a rollback instead of a commit. On any exception they roll back with
 * CancellationToken.None and rethrow. MenuInfoCache holds menu info results per tenant and branch
 * for five seconds between MenuInfoService calls. MenuValidator is a pure function that
 * MenuValidationService runs over the loaded active menu.
 */
using System.Collections.Concurrent;
using System.Data;

using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

public sealed record MenuPublicationRead(
    Guid Id,
    Guid BranchId,
    int Version,
    DateTime PublishedAtUtc,
    Guid PublishedBy,
    string? Note,
    string ContentHash,
    string ContentJson);

public sealed class MenuInfoCache
{
    /// <summary>
    /// Each key maps to a result and its absolute expiry. The concurrent dictionary lets many
    /// requests read and write at once without outside locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, (MenuInfoResult Value, DateTime ExpiresAtUtc)> _entries =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A hit needs an expiry strictly later than nowUtc. An entry set at 12:00:00 expires at
    /// 12:00:05, so a read at 12:00:05 is already a miss.
    /// </summary>
    public bool TryGet(string key, DateTime nowUtc, out MenuInfoResult? value)
    {
        if (_entries.TryGetValue(key, out var entry) && entry.ExpiresAtUtc > nowUtc)
        {
            value = entry.Value;
            return true;
        }

        // Every miss removes the key, whether it had expired or was never there. This read is the
        // only eviction the cache does, so stale entries stay until their key is asked for again.
        _entries.TryRemove(key, out _);
        value = null;
        return false;
    }

    /// <summary>
    /// This overwrites any existing entry and measures the five-second lifetime from the caller's
    /// clock value, not from the system time.
    /// </summary>
    public void Set(string key, MenuInfoResult value, DateTime nowUtc) =>
        _entries[key] = (value, nowUtc.AddSeconds(5));
}

public static class MenuValidator
{
    /// <summary>
    /// Gathers every problem across all products instead of stopping at the first one. Severity is
    /// "error" or "warning". Product-level issues carry a null group id. Empty input gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<MenuValidationIssue> Validate(
        IReadOnlyList<MenuProductSnapshot> products)
    {
        var issues = new List<MenuValidationIssue>();
        foreach (var product in products)
        {
            // Guid.Empty counts as no tax, the same as null.
            if (product.TaxId is null || product.TaxId == Guid.Empty)
            {
                issues.Add(new MenuValidationIssue(
                    "error",
                    "missing_tax",
                    product.Id,
                    null,
                    $"'{product.Name}' ürünü için KDV tanımı bulunamadı."));
            }

            // A price of exactly zero is flagged along with negative prices, but only as a
            // warning.
            if (product.Price <= 0m)
            {
                issues.Add(new MenuValidationIssue(
                    "warning",
                    "non_positive_price",
                    product.Id,
                    null,
                    $"'{product.Name}' ürününün satış fiyatı sıfır veya negatif."));
            }

            if (product.CategoryId is null)
            {
                issues.Add(new MenuValidationIssue(
                    "warning",
                    "missing_category",
                    product.Id,
                    null,
                    $"'{product.Name}' ürünü kategorisiz."));
            }

            // Only groups that are both active and marked as portion count here. Zero or one such
            // group is fine.
            var activePortionGroups = product.ModifierGroups
                .Count(group => group.IsActive && group.IsPortion);

            if (activePortionGroups > 1)
            {
                issues.Add(new MenuValidationIssue(
                    "error",
                    "multiple_portion_groups",
                    product.Id,
                    null,
                    $"'{product.Name}' ürününde birden fazla porsiyon grubu var."));
            }

            // Inactive groups skip both the range check and the option check.
            foreach (var group in product.ModifierGroups.Where(group => group.IsActive))
            {
                if (group.MinSelect > group.MaxSelect)
                {
                    issues.Add(new MenuValidationIssue(
                        "error",
                        "invalid_selection_range",
                        product.Id,
                        group.Id,
                        $"'{group.Name}' grubunda minimum seçim maksimum seçimden büyük."));
                }

                var activeOptionCount = group.Options.Count(option => option.IsActive);
                // MinSelect 0 means the choice is optional, so nothing is checked. With MinSelect
                // 2 and three options of which one is active, 1 < 2 adds an error. A group can
                // raise this issue and the range issue together.
                if (group.MinSelect > 0 && activeOptionCount < group.MinSelect)
                {
                    issues.Add(new MenuValidationIssue(
                        "error",
                        "insufficient_active_options",
                        product.Id,
                        group.Id,
                        $"'{group.Name}' grubunda zorunlu seçim için yeterli aktif seçenek yok."));
                }
            }
        }

        return issues;
    }
}

/// <summary>
/// Marks a product unavailable for the session's branch, with an optional end time and reason, or
/// clears that mark by soft-deleting the record.
/// </summary>
public sealed class SetProductAvailabilityService
{
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IProductAvailabilityRepository _availability;
    private readonly IPosSession _session;
    private readonly IClock _clock;

    public SetProductAvailabilityService(
        IUnitOfWork uow,
        IProductRepository products,
        IProductAvailabilityRepository availability,
        IPosSession session,
        IClock clock)
    {
        _uow = uow;
        _products = products;
        _availability = availability;
        _session = session;
        _clock = clock;
    }

    public async Task<Result> ExecuteAsync(
        Guid productId,
        bool unavailable,
        DateTime? untilUtc,
        string? reason,
        CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        // ToUniversalTime treats a value of Unspecified kind as local time. An end time equal to
        // now or earlier is rejected only when marking unavailable. When clearing, the end time is
        // ignored.
        var normalizedUntil = untilUtc?.ToUniversalTime();
        if (unavailable && normalizedUntil is { } u && u <= now)
            return Result.Failure(Error.Validation("Tükenme bitiş zamanı geçmiş olamaz."));

        // A reason made only of whitespace becomes null. The 120-character limit applies to the
        // trimmed text.
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        if (normalizedReason?.Length > 120)
            return Result.Failure(Error.Validation("Tükenme nedeni en fazla 120 karakter olabilir."));
        // This check runs before the transaction opens, so its failure needs no rollback. The
        // later uses of UserId.Value depend on it.
        if (!_session.UserId.HasValue)
            return Result.Failure(Error.Unauthorized("Aktif kullanıcı bulunamadı."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A missing product is an expected result, not an exception: the transaction is rolled
            // back explicitly and NotFound is returned.
            if (await _products.GetByIdAsync(productId, ct).ConfigureAwait(false) is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure(Error.NotFound("Ürün"));
            }

            // The returned record may be null or soft-deleted. The branches below handle each
            // case.
            var entity = await _availability
                .GetForUpdateAsync(_session.BranchId, productId, ct)
                .ConfigureAwait(false);

            if (!unavailable)
            {
                // Clearing only writes to a live record. If there is no record, or it is already
                // deleted, nothing is written and the call still commits and succeeds.
                // UnavailableUntilUtc and Reason keep their old values.
                if (entity is not null && !entity.IsDeleted)
                {
                    entity.IsUnavailable = false;
                    entity.IsDeleted = true;
                    entity.SetBy = _session.UserId.Value;
                    entity.SetAtUtc = now;
                    entity.UpdatedBy = _session.UserId.Value;
                    await _availability.UpdateAsync(entity, ct).ConfigureAwait(false);
                }
            }
            else
            {
                // The original reference is kept before ??= replaces null so that insert can be
                // told apart from update. A soft-deleted record is brought back through
                // UpdateAsync with IsDeleted reset to false.
                var existing = entity;
                entity ??= new ProductAvailability
                {
                    BranchId = _session.BranchId,
                    ProductId = productId,
                    CreatedBy = _session.UserId.Value
                };

                entity.IsUnavailable = true;
                entity.UnavailableUntilUtc = normalizedUntil;
                entity.Reason = normalizedReason;
                entity.SetBy = _session.UserId.Value;
                entity.SetAtUtc = now;
                entity.UpdatedBy = _session.UserId.Value;
                entity.IsDeleted = false;

                if (existing is null)
                    await _availability.InsertAsync(entity, ct).ConfigureAwait(false);
                else
                    await _availability.UpdateAsync(entity, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch
        {
            // Rolls back with CancellationToken.None so that a cancelled request token cannot
            // prevent the rollback. The bare throw keeps the original exception and its stack
            // trace.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

/// <summary>
/// Returns the branch's current menu hash and its latest publication version and time. Results are
/// served from the shared cache for up to five seconds.
/// </summary>
public sealed class MenuInfoService
{
    private readonly IUnitOfWork _uow;
    private readonly IMenuCatalogRepository _catalog;
    private readonly IMenuPublicationRepository _publications;
    private readonly ITenantContext _tenant;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly MenuInfoCache _cache;

    public MenuInfoService(
        IUnitOfWork uow,
        IMenuCatalogRepository catalog,
        IMenuPublicationRepository publications,
        ITenantContext tenant,
        IPosSession session,
        IClock clock,
        MenuInfoCache cache)
    {
        _uow = uow;
        _catalog = catalog;
        _publications = publications;
        _tenant = tenant;
        _session = session;
        _clock = clock;
        _cache = cache;
    }

    public async Task<MenuInfoResult> ExecuteAsync(CancellationToken ct = default)
    {
        // The "N" format writes each Guid as 32 hex digits without hyphens, so tenant and branch
        // together form one exact ordinal key.
        var key = $"menu-info:{_tenant.TenantId:N}:{_session.BranchId:N}";
        if (_cache.TryGet(key, _clock.UtcNow, out var cached) && cached is not null)
            return cached;

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A single clock reading is used for the hash query, the result's timestamp and the
            // cache expiry, so all three agree.
            var now = _clock.UtcNow;
            var hash = await _catalog.GetMenuHashAsync(_session.BranchId, now, ct)
                .ConfigureAwait(false);
            var latest = await _publications.GetLatestAsync(_session.BranchId, ct)
                .ConfigureAwait(false);
            // If the branch has no publication, the version and publish time are both null.
            var result = new MenuInfoResult(
                hash,
                now,
                latest?.Version,
                latest?.PublishedAtUtc);

            // Nothing was changed, so the work is rolled back rather than committed. Only results
            // that finish successfully are cached, because exceptions skip Set.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            _cache.Set(key, result, now);
            return result;
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}

/// <summary>
/// Loads the branch's active menu at the current time and runs it through MenuValidator.
/// </summary>
public sealed class MenuValidationService
{
    private readonly IUnitOfWork _uow;
    private readonly IMenuCatalogRepository _catalog;
    private readonly IPosSession _session;
    private readonly IClock _clock;

    public MenuValidationService(
        IUnitOfWork uow,
        IMenuCatalogRepository catalog,
        IPosSession session,
        IClock clock)
    {
        _uow = uow;
        _catalog = catalog;
        _session = session;
        _clock = clock;
    }

    public async Task<IReadOnlyList<MenuValidationIssue>> ExecuteAsync(
        CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var products = await _catalog.ListActiveMenuAsync(
                    _session.BranchId,
                    _clock.UtcNow,
                    ct)
                .ConfigureAwait(false);
            var issues = MenuValidator.Validate(products);
            // The lookup is read-only, so it ends with a rollback. The issues list is returned
            // unchanged from the validator.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return issues;
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
