/*
 * Persists per-branch product availability flags in product_availability, scoped to the current
 * tenant, and follows each insert or update with an outbox entry. GetForUpdateAsync locks the
 * chosen record for a branch and product, so a caller can change it and write it back with
 * UpdateAsync inside the same transaction. It also returns a soft-deleted record when no live one
 * exists. ListActiveByBranchAsync lists the active products that are unavailable at a given time.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Şube bazında ürün müsaitlik kayıtlarının deposu.</summary>
internal sealed class ProductAvailabilityRepository : DapperRepositoryBase<ProductAvailability>, IProductAvailabilityRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public ProductAvailabilityRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "product_availability";

    /// <summary>Ürünün şubedeki müsaitlik kaydını (silinmiş olsa da, silinmemiş olan önce) satır kilidiyle okur.</summary>
    public async Task<ProductAvailability?> GetForUpdateAsync(Guid branchId, Guid productId, CancellationToken ct = default)
    {
        // Ordering by is_deleted puts live rows (false) first, then the most recently updated. For
        // example, a live row from last week wins over a deleted row from yesterday. FOR UPDATE
        // holds the row lock until the transaction ends.
        const string sql = """
            SELECT * FROM product_availability
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND product_id = @ProductId
            ORDER BY is_deleted, updated_at_utc DESC
            LIMIT 1 FOR UPDATE;
            """;

        return await Uow.Connection.QuerySingleOrDefaultAsync<ProductAvailability>(new CommandDefinition(
            sql,
            new { TenantId = _tenant.TenantId, BranchId = branchId, ProductId = productId },
            Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<UnavailableProductRow>> ListActiveByBranchAsync(
        Guid branchId,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        // The join drops deleted or inactive products. A null until-time means unavailable with no
        // end. A row whose until-time equals now is excluded, because the comparison is strictly
        // greater.
        const string sql = """
            SELECT pa.product_id AS ProductId, p.name AS ProductName,
                   pa.unavailable_until_utc AS UnavailableUntilUtc, pa.reason AS Reason
            FROM product_availability pa
            JOIN products p ON p.id = pa.product_id AND p.tenant_id = pa.tenant_id AND p.is_deleted = false
            WHERE pa.tenant_id = @TenantId AND pa.branch_id = @BranchId AND pa.is_deleted = false
              AND pa.is_unavailable = true
              AND p.is_active = true
              AND (pa.unavailable_until_utc IS NULL OR pa.unavailable_until_utc > @NowUtc)
            ORDER BY p.name;
            """;

        var rows = await Uow.Connection.QueryAsync<UnavailableProductRow>(new CommandDefinition(
            sql,
            new { TenantId = _tenant.TenantId, BranchId = branchId, NowUtc = nowUtc },
            Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);

        // AsList avoids a second copy when Dapper already returned a list.
        return rows.AsList();
    }

    public override async Task InsertAsync(ProductAvailability entity, CancellationToken ct = default)
    {
        // A caller-supplied id is kept; only an empty one is replaced.
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        // Stamps the tenant from the context and the times from the clock, keeping any creation
        // time the caller already set.
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }

        entity.UpdatedAtUtc = now;

        const string sql = """
            INSERT INTO product_availability
             (id, tenant_id, branch_id, product_id, is_unavailable, unavailable_until_utc, reason,
              set_by, set_at_utc, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
             (@Id, @TenantId, @BranchId, @ProductId, @IsUnavailable, @UnavailableUntilUtc, @Reason,
              @SetBy, @SetAtUtc, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;

        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct)
            .ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ProductAvailability entity, CancellationToken ct = default)
    {
        // UpdatedAtUtc is always reset to now, and the created columns are never written.
        entity.UpdatedAtUtc = _clock.UtcNow;
        // The WHERE clause has no is_deleted filter, so a soft-deleted record from
        // GetForUpdateAsync can be updated and restored by setting IsDeleted to false.
        const string sql = """
            UPDATE product_availability SET
             is_unavailable = @IsUnavailable, unavailable_until_utc = @UnavailableUntilUtc, reason = @Reason,
             set_by = @SetBy, set_at_utc = @SetAtUtc, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy,
             is_deleted = @IsDeleted
            WHERE id = @Id AND tenant_id = @TenantId;
            """;

        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // A record flagged deleted is sent to the outbox as "delete", and any other change as
        // "update".
        await Outbox.EnqueueAsync(
                TableName,
                entity.Id,
                entity.IsDeleted ? "delete" : "update",
                OutboxJson.Serialize(entity),
                ct)
            .ConfigureAwait(false);
    }
}
