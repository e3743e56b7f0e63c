/*
 * Stores and reads kitchen stations for the current tenant through Dapper, running every command
 * on the unit of work's shared connection and transaction. Each write that changes rows also
 * queues an outbox message keyed by table name, row id and operation, so the database change and
 * its notification can commit together. Reads and writes filter on the tenant id from the tenant
 * context and skip soft-deleted rows, and timestamps come from the injected clock.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Dapper tabanlı <see cref="IKitchenStationRepository"/>.</summary>
internal sealed class KitchenStationRepository
    : DapperRepositoryBase<KitchenStation>, IKitchenStationRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;
    private readonly IKitchenRoutingRepository _routing;

    public KitchenStationRepository(
        IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock,
        IKitchenRoutingRepository routing)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
        _routing = routing;
    }

    /// <summary>
    /// Also used as the table name on outbox messages for station rows.
    /// </summary>
    protected override string TableName => "kitchen_stations";

    // ------------------------------------------------------------ IKitchenStationRepository

    public async Task<IReadOnlyList<KitchenStation>> ListByBranchAsync(
        Guid branchId, bool activeOnly, CancellationToken ct = default)
    {
        // When activeOnly is false the second condition is always true, so inactive stations are
        // returned too; the trailing id in the ORDER BY fixes the order of stations with equal
        // sort order and name.
        const string sql = """
SELECT * FROM kitchen_stations
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
  AND (@ActiveOnly = false OR is_active = true)
ORDER BY sort_order, name, id;
""";
        var rows = await Uow.Connection.QueryAsync<KitchenStation>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, BranchId = branchId, ActiveOnly = activeOnly },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<KitchenStation?> GetForBranchAsync(
        Guid id, Guid branchId, CancellationToken ct = default)
    {
        // Yields null when the id is missing, soft-deleted, or belongs to another branch or
        // tenant.
        const string sql = """
SELECT * FROM kitchen_stations WHERE id = @Id AND tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;
""";
        return await Uow.Connection.QuerySingleOrDefaultAsync<KitchenStation>(new CommandDefinition(
            sql, new { Id = id, TenantId = _tenant.TenantId, BranchId = branchId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task ClearDefaultExceptAsync(Guid branchId, Guid? stationId, CancellationToken ct = default)
    {
        // With a null stationId the condition is always true and every live station in the branch
        // loses its default flag; with a station id, all but that one do, and RETURNING lists only
        // the rows actually updated.
        const string sql = """
UPDATE kitchen_stations SET is_default = false, updated_at_utc = @Now
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
  AND (@StationId IS NULL OR id <> @StationId) RETURNING id;
""";
        var ids = await Uow.Connection.QueryAsync<Guid>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, BranchId = branchId, StationId = stationId, Now = _clock.UtcNow },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Queues one "update" per cleared row, carrying only the id, branch and the new false flag
        // rather than the full entity; three cleared stations yield three messages.
        foreach (var id in ids)
        {
            await Outbox.EnqueueAsync(TableName, id, "update",
                OutboxJson.Serialize(new { Id = id, BranchId = branchId, IsDefault = false }), ct).ConfigureAwait(false);
        }
    }

    public async Task<int> SoftDeleteWithRulesAsync(Guid id, Guid branchId, CancellationToken ct = default)
    {
        // Bu istasyonu hedefleyen kuralları önce soft-delete et.
        const string listSql = """
SELECT id FROM routing_rules
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND station_id = @Id AND is_deleted = false
FOR UPDATE;
""";
        // FOR UPDATE locks the listed rule rows in the current transaction until it ends, and the
        // ids are kept so each rule can get its own delete message later.
        var ruleIds = (await Uow.Connection.QueryAsync<Guid>(new CommandDefinition(
            listSql, new { Id = id, TenantId = _tenant.TenantId, BranchId = branchId, Now = _clock.UtcNow },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

        const string ruleSql = """
UPDATE routing_rules SET is_deleted = true, updated_at_utc = @Now
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND station_id = @Id AND is_deleted = false;
""";
        // Same filter as the listing, so it soft-deletes the rules just listed.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            ruleSql, new { Id = id, TenantId = _tenant.TenantId, BranchId = branchId, Now = _clock.UtcNow },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        const string sql = """
UPDATE kitchen_stations SET is_deleted = true, is_active = false, is_default = false, updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;
""";
        // The station update also clears the active and default flags along with marking it
        // deleted.
        var rows = await Uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, new { Id = id, TenantId = _tenant.TenantId, BranchId = branchId, Now = _clock.UtcNow },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Zero means no live station matched the id, branch and tenant; the method then returns
        // without queuing any outbox message.
        if (rows == 0) return 0;

        foreach (var ruleId in ruleIds)
        {
            await Outbox.EnqueueAsync("routing_rules", ruleId, "delete",
                OutboxJson.Serialize(new { Id = ruleId, BranchId = branchId }), ct).ConfigureAwait(false);
        }
        await Outbox.EnqueueAsync(TableName, id, "delete",
            OutboxJson.Serialize(new { Id = id, BranchId = branchId }), ct).ConfigureAwait(false);
        // Returns the number of rules listed for the station, not the number of station rows; two
        // linked rules give 2, none gives 0.
        return ruleIds.Count;
    }

    // ------------------------------------------------------------ insert / update

    public override async Task InsertAsync(KitchenStation entity, CancellationToken ct = default)
    {
        // Runs before the INSERT so the generated id, tenant id and timestamps are bound as SQL
        // parameters and appear in the outbox payload.
        FillAudit(entity);
        const string sql = """
INSERT INTO kitchen_stations
(id, tenant_id, branch_id, code, name, is_default, is_active, sort_order,
 created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES (@Id, @TenantId, @BranchId, @Code, @Name, @IsDefault, @IsActive, @SortOrder,
 @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(KitchenStation entity, CancellationToken ct = default)
    {
        // Only the update time is set here; updated_by is written from whatever the entity
        // carries, and branch and creation columns are never changed by this statement.
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
UPDATE kitchen_stations SET code = @Code, name = @Name,
is_default = @IsDefault, is_active = @IsActive, sort_order = @SortOrder,
updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAudit(KitchenStation entity)
    {
        // An empty Guid is treated as a new entity and gets a fresh id; an existing id is kept.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        // Tenant is always overwritten with the context's tenant, whatever the caller set.
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // A creation time already set by the caller is kept; only the default DateTime value is
        // replaced.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
