/*
 * Records a stock entry as a single Purchase movement for the session's branch and warehouse and
 * recomputes that stock level. The caller's requestId becomes the movement Id, so repeating the
 * same request returns the first result instead of adding stock twice. Input is validated before
 * the transaction starts; permission, product and replay checks run inside it, and a finally block
 * rolls back on every exit.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using System.Data.Common;

namespace Pellenex.Application.Services.Inventory;

public sealed class EnterStockService
{
    private IUnitOfWork _uow;
    private IUserRepository _users;
    private IProductRepository _products;
    private IStockLevelRepository _levels;
    private IStockMovementRepository _movements;
    private IPosSession _session;
    private IClock _clock;

    public EnterStockService(
        IUnitOfWork uow,
        IUserRepository users,
        IProductRepository products,
        IStockLevelRepository levels,
        IStockMovementRepository movements,
        IPosSession session,
        IClock clock)
    {
        _uow = uow;
        _users = users;
        _products = products;
        _levels = levels;
        _movements = movements;
        _session = session;
        _clock = clock;
    }

    /// <summary>
    /// A null, inactive or deleted user is refused; otherwise the CanEnterStock flag or an Admin or
    /// Manager role is enough.
    /// </summary>
    public static bool IsAllowed(User? user)
        => user is { IsActive: true, IsDeleted: false }
           && (user.CanEnterStock || user.Role is UserRole.Admin or UserRole.Manager);

    public async Task<Result<Guid>> ExecuteAsync(
        Guid requestId, Guid productId, decimal quantity, string? note, CancellationToken ct = default)
    {
        if (requestId == Guid.Empty || productId == Guid.Empty)
            return Result.Failure<Guid>(Error.Validation("İşlem ve ürün kimliği zorunlu."));
        // Quantity must lie in (0, 999999999] with at most three decimals: 1.5 passes, while
        // 1.2345 fails because rounding to three places gives 1.234.
        if (quantity <= 0 || quantity > 999999999m || decimal.Round(quantity, 3) != quantity)
            return Result.Failure<Guid>(Error.Validation("Stok giriş miktarı pozitif ve en fazla üç ondalık basamaklı olmalı."));
        if (note?.Length > 500) return Result.Failure<Guid>(Error.Validation("Açıklama en fazla 500 karakter olabilir."));

        await _uow.BeginAsync(ct: ct);
        try
        {
            try
            {
                var userId = _session.UserId;
                // Without a session user the actor stays null and IsAllowed refuses it.
                var actor = userId is null ? null : await _users.GetByIdAsync(userId.Value, ct);
                if (!IsAllowed(actor))
                    return Result.Failure<Guid>(new Error("forbidden", "Stok giriş yetkiniz yok.", null));

                var product = await _products.GetByIdAsync(productId, ct);
                if (product is null || !product.IsActive)
                    return Result.Failure<Guid>(Error.NotFound("Aktif ürün"));

                // The returned level is discarded; the call takes the level row lock so concurrent
                // entries for the same product and location wait here before the replay check.
                await _levels.GetForUpdateAsync(_session.BranchId, productId, _session.WarehouseId, ct);
                var existing = await _movements.GetByIdAsync(requestId, ct);
                if (existing is not null)
                {
                    // A replay succeeds only when product, quantity, branch, warehouse, creator,
                    // type, document type and trimmed note all match; any difference means the
                    // requestId was used for another entry.
                    return existing is { ProductId: var p, Quantity: var q, BranchId: var b, WarehouseId: var w } && p == productId && q == quantity && b == _session.BranchId && w == _session.WarehouseId && existing.CreatedBy == _session.UserId && existing.Type == StockMovementType.Purchase && existing.RefDocumentType == RefDocumentType.Adjustment && existing.Note == note?.Trim()
                        ? Result.Success(existing.Id)
                        : Result.Failure<Guid>(Error.Conflict("İşlem kimliği farklı bir stok girişi için kullanılmış."));
                }

                await _movements.InsertAsync(new StockMovement
                {
                    Id = requestId,
                    ProductId = productId,
                    BranchId = _session.BranchId,
                    WarehouseId = _session.WarehouseId,
                    Type = StockMovementType.Purchase,
                    Quantity = quantity,
                    RefDocumentType = RefDocumentType.Adjustment,
                    RefDocumentId = requestId,
                    Note = note?.Trim(),
                    OccurredAtUtc = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc),
                    CreatedBy = _session.UserId,
                    UpdatedBy = _session.UserId
                }, ct);
                // The level is recomputed from movements after the insert so it includes this
                // entry before commit.
                await _levels.RecomputeAsync(_session.BranchId, productId, _session.WarehouseId, ct);
                await _uow.CommitAsync(ct);
                return Result.Success(requestId);
            }
            catch (DbException ex) when (ex.SqlState == "23505")
            {
                // SQLSTATE 23505 is PostgreSQL's unique violation, raised when another transaction
                // inserted a movement with the same requestId first.
                return Result.Failure<Guid>(Error.Conflict("İşlem kimliği farklı bir stok girişi için kullanılmış."));
            }
        }
        finally
        {
            // Early returns inside the try leave the transaction open, so this rollback ends it;
            // it also runs after a successful commit and when other exceptions propagate to the
            // caller.
            await _uow.RollbackAsync(CancellationToken.None);
        }
    }
}
