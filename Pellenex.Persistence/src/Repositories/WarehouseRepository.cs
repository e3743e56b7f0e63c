/*
 * Stores warehouses with Dapper and finds the current tenant's default warehouse, with every
 * statement scoped to the tenant from the context. InsertAsync fills the id, tenant and timestamps
 * before writing, and both writes enqueue an outbox message with the serialized entity.
 * UpdateAsync enqueues only when a live row of this tenant was actually changed.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class WarehouseRepository : DapperRepositoryBase<Warehouse>, IWarehouseRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public WarehouseRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "warehouses";

    public async Task<Warehouse?> GetDefaultAsync(CancellationToken ct = default)
    {
        // There is no ORDER BY, so if several live rows have is_default set, which one is returned
        // is not fixed. LIMIT 1 keeps QuerySingleOrDefault from throwing, and null means no
        // default exists.
        const string sql = "SELECT * FROM warehouses WHERE is_default = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Warehouse>(
            new CommandDefinition(sql, new { _tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public override async Task InsertAsync(Warehouse entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        const string sql = """
            INSERT INTO warehouses
              (id, tenant_id, code, name, is_default, is_active,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Code, @Name, @IsDefault, @IsActive,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, transaction: Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Warehouse entity, CancellationToken ct = default)
    {
        // Set before the query, so the entity carries the new timestamp even when no row is
        // updated.
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE warehouses SET
              code = @Code,
              name = @Name,
              is_default = @IsDefault,
              is_active = @IsActive,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CtxTenantId AND is_deleted = false;
            """;
        // CtxTenantId comes from the context, so an entity whose row belongs to another tenant
        // matches nothing; tenant_id itself is not in SET.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CtxTenantId", _tenant.TenantId);
        int affected = await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters, transaction: Uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
        // Zero rows means the id is unknown, belongs to another tenant or is soft-deleted; the
        // method then returns quietly, with no exception and no outbox message.
        if (affected == 0) return;
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(Warehouse entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        // TenantId is always overwritten from the context, and unlike prices, no validity date is
        // defaulted here.
        entity.TenantId = _tenant.TenantId;
        DateTime now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
