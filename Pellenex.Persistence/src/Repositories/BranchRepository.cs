/*
 * Stores and reads branch rows through Dapper on the unit of work's connection and transaction,
 * scoping every query and write to the tenant taken from the tenant context. Reads skip
 * soft-deleted rows. Inserts first fill in the id, tenant and timestamps. Both inserts and updates
 * write the row and then pass the table name, id, operation and a JSON snapshot of the entity to
 * the outbox.
 */
using System.Collections.Generic;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Organization;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class BranchRepository : DapperRepositoryBase<Branch>, IBranchRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public BranchRepository(IUnitOfWork uow, Pellenex.Application.Abstractions.Persistence.IOutboxEnqueuer outbox,
        ITenantContext tenant, IClock clock) : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "branches";

    /// <summary>
    /// LIMIT 1 keeps the result to at most one row, so QuerySingleOrDefaultAsync gives null when no
    /// live branch in this tenant has the code, rather than throwing on duplicates.
    /// </summary>
    public Task<Branch?> GetByCodeAsync(string code, CancellationToken ct = default)
        => Uow.Connection.QuerySingleOrDefaultAsync<Branch?>(new CommandDefinition(
            "SELECT * FROM branches WHERE code = @Code AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;",
            new { Code = code, _tenant.TenantId }, Uow.Transaction, cancellationToken: ct));

    public Task<Branch?> GetDefaultAsync(CancellationToken ct = default)
        => Uow.Connection.QuerySingleOrDefaultAsync<Branch?>(new CommandDefinition(
            "SELECT * FROM branches WHERE is_default = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1;",
            new { _tenant.TenantId }, Uow.Transaction, cancellationToken: ct));

    public async Task<IReadOnlyList<Branch>> ListActiveAsync(CancellationToken ct = default)
    {
        var rows = await Uow.Connection.QueryAsync<Branch>(new CommandDefinition(
            "SELECT * FROM branches WHERE tenant_id = @TenantId AND is_active = true AND is_deleted = false ORDER BY name;",
            new { _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(Branch entity, CancellationToken ct = default)
    {
        // This runs before the SQL so the generated Id, tenant and timestamps are bound as
        // parameters and also appear in the outbox snapshot.
        FillAuditOnInsert(entity);

        const string sql = """
            INSERT INTO branches
              (id, tenant_id, code, name, address, phone, is_active, is_default,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @Code, @Name, @Address, @Phone, @IsActive, @IsDefault,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Branch entity, CancellationToken ct = default)
    {
        // Only the update time is refreshed; created_at_utc, created_by, tenant_id and is_deleted
        // are not in the SET list, so they keep their stored values.
        entity.UpdatedAtUtc = _clock.UtcNow;

        const string sql = """
            UPDATE branches SET
              code = @Code,
              name = @Name,
              address = @Address,
              phone = @Phone,
              is_active = @IsActive,
              is_default = @IsDefault,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CurrentTenantId;
            """;
        // The entity's properties supply the SET values, but the tenant filter binds a separate
        // CurrentTenantId from the context. An entity that carries a different TenantId therefore
        // cannot steer the WHERE clause to a row outside the current tenant.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(Branch entity)
    {
        // A caller-assigned Id and CreatedAtUtc are kept. For example, an entity with Guid.Empty
        // and a default CreatedAtUtc gets a new Guid, and one clock reading for both CreatedAtUtc
        // and UpdatedAtUtc. TenantId is always overwritten.
        if (entity.Id == System.Guid.Empty) entity.Id = System.Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
