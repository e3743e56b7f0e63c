/*
 * Reads and changes one branch's local overrides for a product: price overrides for the product
 * itself or for one of its modifier options, and a closed-for-sale flag, all keyed by the
 * session's branch and recorded with the session's user. GetAsync reads inside a ReadCommitted
 * transaction that it always rolls back. The setters check their input before any database access
 * and then go through WriteAsync. WriteAsync begins the transaction, confirms the product exists
 * and that any option belongs to it, runs the supplied write callback, and commits only if that
 * callback succeeds. Every failure result and every exception rolls back.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Bir ürün veya seçeneğinin şube fiyatı girdisi.</summary>
public sealed record BranchPriceInput(
    decimal Price,
    Guid? ModifierOptionId = null,
    DateTime? ValidFromUtc = null,
    DateTime? ValidToUtc = null);

/// <summary>
/// Şubede bir ürünün yerel geçersiz kılmaları: fiyat ve satış kapama.
/// Geçersiz kılmalar sürüm artırmaz.
/// </summary>
public sealed class BranchProductLocalService
{
    /// <summary>Bir fiyatın mutlak üst sınırı (1.000.000) — girdi doğrulama sınırı.</summary>
    private const decimal MaxPrice = 1_000_000m;

    /// <summary>
    /// A single unit of work used by every repository call here: each public path begins it and
    /// ends it with a commit or a rollback.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IProductRepository _products;
    private readonly IBranchMenuOverrideRepository _overrides;
    private readonly IMenuPublicationRepository _publications;
    private readonly IProductModifierGroupRepository _links;
    private readonly IModifierOptionRepository _options;
    /// <summary>
    /// Supplies the BranchId that scopes every override and the UserId passed along with every
    /// write.
    /// </summary>
    private readonly IPosSession _session;
    /// <summary>
    /// Supplies the start of validity when a price input gives none.
    /// </summary>
    private readonly IClock _clock;

    public BranchProductLocalService(IUnitOfWork uow, IProductRepository products,
        IBranchMenuOverrideRepository overrides, IMenuPublicationRepository publications,
        IProductModifierGroupRepository links, IModifierOptionRepository options,
        IPosSession session, IClock clock)
    {
        _uow = uow;
        _products = products;
        _overrides = overrides;
        _publications = publications;
        _links = links;
        _options = options;
        _session = session;
        _clock = clock;
    }

    public async Task<Result<BranchProductLocalView>> GetAsync(Guid productId, CancellationToken ct = default)
    {
        // The transaction exists only to read consistently; the finally block rolls it back on
        // every path, including success.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var product = await _products.GetByIdAsync(productId, ct).ConfigureAwait(false);
            if (product is null)
            {
                return Result.Failure<BranchProductLocalView>(Error.NotFound("Ürün"));
            }

            var productName = product.Name;
            var isClosed = await _overrides.IsClosedAsync(_session.BranchId, productId, ct).ConfigureAwait(false);
            var prices = await _overrides.ListPriceOverridesAsync(_session.BranchId, productId, ct).ConfigureAwait(false);
            // The HQ version does not depend on the product and is returned alongside it in the
            // view.
            var hqVersion = await _publications.GetLatestHqVersionAsync(ct).ConfigureAwait(false);
            var view = new BranchProductLocalView(productId, productName, isClosed, prices, hqVersion);
            return Result.Success(view);
        }
        finally
        {
            // CancellationToken.None lets the rollback run even when ct is already cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// These checks run before any transaction is opened, and a failure returns a completed task.
    /// For example, 12.345 rounds to 12.35, which differs from 12.345, so it is rejected;
    /// 1000000.01 exceeds MaxPrice.
    /// </summary>
    public Task<Result> SetPriceAsync(Guid productId, BranchPriceInput input, CancellationToken ct = default)
    {
        // Değer aralığı doğrulaması: her fiyat sınırlı, ≤2 ondalık.
        if (decimal.Round(input.Price, 2) != input.Price || Math.Abs(input.Price) > MaxPrice)
        {
            return Task.FromResult(
                Result.Failure(Error.Validation("Şube fiyatı en fazla 2 ondalık ve 1.000.000 sınırında olmalı.")));
        }

        // A negative price passes only when an option id is set; a product-level price must be
        // zero or more.
        if (input.ModifierOptionId is null && input.Price < 0m)
        {
            return Task.FromResult(
                Result.Failure(Error.Validation("Şube fiyatı negatif olamaz.")));
        }

        // A missing start defaults to the clock's now, and a missing end stays null, which leaves
        // the range open-ended.
        var from = input.ValidFromUtc?.ToUniversalTime() ?? _clock.UtcNow;
        var to = input.ValidToUtc?.ToUniversalTime();
        // An end equal to the start is rejected as well; for example, from = to = 10:00 fails.
        if (to is { } validTo && validTo <= from)
        {
            return Task.FromResult(
                Result.Failure(Error.Validation("Geçerlilik bitişi başlangıçtan sonra olmalı.")));
        }

        return WriteAsync(
            productId,
            input.ModifierOptionId,
            async () =>
            {
                // The callback captures the from and to values that were validated above, so the
                // stored range is the checked one.
                await _overrides.UpsertPriceOverrideAsync(
                    _session.BranchId, productId, input.ModifierOptionId, input.Price,
                    from, to, _session.UserId, ct).ConfigureAwait(false);
                return Result.Success();
            },
            ct);
    }

    /// <summary>
    /// A false result from the delete becomes NotFound, and WriteAsync then rolls back.
    /// </summary>
    public Task<Result> ClearPriceAsync(Guid productId, Guid? modifierOptionId, CancellationToken ct = default)
        => WriteAsync(
            productId,
            modifierOptionId,
            async () =>
                await _overrides.DeletePriceOverrideAsync(
                        _session.BranchId, productId, modifierOptionId, _session.UserId, ct)
                    .ConfigureAwait(false)
                    ? Result.Success()
                    : Result.Failure(Error.NotFound("Şube fiyatı")),
            ct);

    /// <summary>
    /// No option id is passed, so WriteAsync skips the option-ownership check.
    /// </summary>
    public Task<Result> SetClosedAsync(Guid productId, bool closed, CancellationToken ct = default)
        => WriteAsync(
            productId,
            optionId: null,
            async () =>
            {
                await _overrides.SetClosedAsync(_session.BranchId, productId, closed, _session.UserId, ct).ConfigureAwait(false);
                return Result.Success();
            },
            ct);

    /// <summary>
    /// The callback runs inside the transaction only after the product and option checks pass, so
    /// it never writes for a missing product or for a foreign option.
    /// </summary>
    private async Task<Result> WriteAsync(
        Guid productId, Guid? optionId, Func<Task<Result>> write, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var product = await _products.GetByIdAsync(productId, ct).ConfigureAwait(false);
            if (product is null)
            {
                return await RollbackAsync(Result.Failure(Error.NotFound("Ürün"))).ConfigureAwait(false);
            }

            // Seçenek bu ürüne bağlı olmalı (ürünün gruplarında aranır).
            if (optionId is not null && !await IsOptionOfProductAsync(productId, optionId.Value, ct).ConfigureAwait(false))
            {
                return await RollbackAsync(Result.Failure(
                        Error.Validation("Seçenek bu ürüne bağlı değil."))).ConfigureAwait(false);
            }

            // A failure result from the callback is rolled back and returned unchanged.
            var result = await write().ConfigureAwait(false);
            if (result.IsFailure)
            {
                return await RollbackAsync(result).ConfigureAwait(false);
            }

            // If CommitAsync throws, the catch block still issues a rollback.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return result;
        }
        catch
        {
            // Hata veya iptal durumunda transaction geri alınır.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>Seçeneğin bağlı olduğu grubun, ürüne atanmış (ProductModifierGroup) satırlarından biri olmalı.</summary>
    private async Task<bool> IsOptionOfProductAsync(Guid productId, Guid optionId, CancellationToken ct)
    {
        var option = await _options.GetByIdAsync(optionId, ct).ConfigureAwait(false);
        if (option is null)
        {
            return false;
        }

        // An unknown option id yields false, which callers report as a validation error, not as
        // NotFound. Otherwise the option counts as belonging to the product when any of the
        // product's group assignments has the option's GroupId.
        var assignments = await _links.ListByProductIdsAsync(new[] { productId }, ct).ConfigureAwait(false);
        return assignments.Any(l => l.GroupId == option.GroupId);
    }

    /// <summary>Transaction'ı geri alır ve aynı sonucu döner.</summary>
    private async Task<Result> RollbackAsync(Result result)
    {
        // CancellationToken.None ensures the rollback is not skipped because of cancellation.
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        return result;
    }
}
