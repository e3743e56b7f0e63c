/*
 * Reads and writes barcode rows with Dapper on the unit of work's connection and transaction.
 * Every query and write is scoped to the current tenant, and reads skip soft-deleted rows. After
 * an insert or a matched update, the serialized entity is queued to the outbox.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class BarcodeRepository : DapperRepositoryBase<Barcode>, IBarcodeRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public BarcodeRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "barcodes";

    /// <summary>
    /// Returns null when no live row for this tenant has the code, and LIMIT 1 stops duplicate
    /// codes from making QuerySingleOrDefaultAsync throw.
    /// </summary>
    public async Task<Barcode?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        return await Uow.Connection.QuerySingleOrDefaultAsync<Barcode>(
            new CommandDefinition(
                "SELECT * FROM barcodes WHERE tenant_id = @TenantId AND code = @Code AND is_deleted = false LIMIT 1;",
                new { Code = code, TenantId = _tenant.TenantId },
                transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<Barcode>> ListByProductAsync(Guid productId, CancellationToken ct = default)
    {
        // Primary barcodes come first, and the database decides the order of the rest.
        var rows = await Uow.Connection.QueryAsync<Barcode>(
            new CommandDefinition(
                "SELECT * FROM barcodes WHERE tenant_id = @TenantId AND product_id = @ProductId AND is_deleted = false ORDER BY is_primary DESC;",
                new { ProductId = productId, TenantId = _tenant.TenantId },
                transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(Barcode entity, CancellationToken ct = default)
    {
        if (entity.Id == Guid.Empty) { entity.Id = Guid.NewGuid(); }
        // The tenant always comes from the context and overwrites any value the caller set.
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // A creation time set by the caller is kept, while the update time is always reset to now.
        if (entity.CreatedAtUtc == default) { entity.CreatedAtUtc = now; }
        entity.UpdatedAtUtc = now;
        const string sql = @"
INSERT INTO barcodes
  (id, tenant_id, product_id, code, pack_quantity, is_primary,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @ProductId, @Code, @PackQuantity, @IsPrimary,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity,
            transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The outbox entry is queued only after ExecuteAsync returns, so an exception from the
        // insert skips it.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Barcode entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = @"
UPDATE barcodes SET
  product_id = @ProductId,
  code = @Code,
  pack_quantity = @PackQuantity,
  is_primary = @IsPrimary,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @CtxTenantId AND is_deleted = false;
";
        // The WHERE clause matches on the context tenant, not the entity's TenantId, and tenant_id
        // itself is never rewritten.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CtxTenantId", _tenant.TenantId);
        var affected = await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters,
            transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Zero rows means the id is missing, belongs to another tenant or is soft-deleted, so the
        // method returns without error or an outbox entry.
        if (affected == 0) { return; }
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
