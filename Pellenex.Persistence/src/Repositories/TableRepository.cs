/*
 * Stores and updates tables, the seating and floor-plan rows, in the tables table through Dapper,
 * limited to the current tenant. Every write runs on the unit of work's connection and transaction
 * and then enqueues an outbox record. Full updates send the whole serialized Table. Layout updates
 * send only the serialized layout item for each moved table. Timestamps come from the injected
 * clock.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Keshxanada masalar: plan holati kanalga sinxronlanadi.</summary>
internal sealed class TableRepository : DapperRepositoryBase<Table>, ITableRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public TableRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "tables";

    /// <summary>
    /// LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing when several live rows share a code.
    /// With no ORDER BY, which of those rows comes back is not fixed.
    /// </summary>
    public async Task<Table?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM tables WHERE code = @Code AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Table>(
            new CommandDefinition(sql, new { Code = code, Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public override async Task InsertAsync(Table entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);

        const string sql = """
            INSERT INTO tables
              (id, tenant_id, branch_id, code, name, section, capacity, is_active, pos_x, pos_y, width, height,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @Code, @Name, @Section, @Capacity, @IsActive, @PosX, @PosY, @Width, @Height,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        // The entity itself is the parameter object, so its TenantId, already overwritten by
        // FillAuditOnInsert, goes into the row.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Table entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;

        var p = new DynamicParameters(entity);
        // TenantId is taken from the context, so the WHERE clause only matches the current
        // tenant's rows, whatever TenantId the entity carries.
        p.Add("TenantId", _tenant.TenantId);

        const string sql = """
            UPDATE tables SET
              code = @Code, name = @Name, section = @Section, capacity = @Capacity, is_active = @IsActive,
              pos_x = @PosX, pos_y = @PosY, width = @Width, height = @Height,
              updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one UPDATE and one outbox enqueue per item, in list order, so an empty list does
    /// nothing. Every row gets the same UpdatedAtUtc, and UpdatedBy is set to null. Only position
    /// and size change. Code, name, section, capacity and is_active are left as they are.
    /// </summary>
    public async Task UpdateLayoutAsync(IReadOnlyList<TableLayoutUpdate> items, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        foreach (var item in items)
        {
            const string sql = """
                UPDATE tables SET
                  pos_x = @PosX, pos_y = @PosY, width = @Width, height = @Height,
                  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
                WHERE id = @Id AND tenant_id = @TenantId;
                """;
            await Uow.Connection.ExecuteAsync(new CommandDefinition(sql,
                    new { item.Id, item.PosX, item.PosY, item.Width, item.Height, UpdatedAtUtc = now, UpdatedBy = (Guid?)null, TenantId = _tenant.TenantId },
                    transaction: Uow.Transaction, cancellationToken: ct))
                .ConfigureAwait(false);

            // The outbox payload is the TableLayoutUpdate item, not a full Table, so consumers of
            // this "update" receive only the layout fields.
            await Outbox.EnqueueAsync(TableName, item.Id, "update", OutboxJson.Serialize(item), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same rules as ticket inserts, except that there is no opened time. A caller-supplied Id and
    /// CreatedAtUtc are kept, TenantId is always replaced, and UpdatedAtUtc is always set to now.
    /// </summary>
    private void FillAuditOnInsert(Table entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }

        entity.UpdatedAtUtc = now;
    }
}
