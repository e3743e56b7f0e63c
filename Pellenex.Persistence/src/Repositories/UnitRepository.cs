/*
 * Stores units of measure with Dapper on the unit of work's connection and transaction, and
 * enqueues an outbox entry keyed by table name and id after each insert or update. Inserts get
 * their id, tenant and timestamps from FillAuditOnInsert, while updates restamp the tenant and
 * time. GetByCodeAsync finds a live unit by code within the current tenant.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class UnitRepository : DapperRepositoryBase<Unit>, IUnitRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public UnitRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "units";

    public async Task<Unit?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        // LIMIT 1 stops QuerySingleOrDefaultAsync from throwing when two live units share a code.
        // Matching follows the database's string comparison, and no match yields null.
        const string sql = "SELECT * FROM units WHERE code = @Code AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Unit>(
            new CommandDefinition(sql, new { Code = code, TenantId = _tenant.TenantId },
                transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public override async Task InsertAsync(Unit entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO units
  (id, tenant_id, code, name, decimals, allows_fractional,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @Code, @Name, @Decimals, @AllowsFractional,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);",
            entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Unit entity, CancellationToken ct = default)
    {
        // Overwriting TenantId confines the update to the current tenant's row. The code itself
        // may be changed, while the id only selects the row.
        entity.TenantId = _tenant.TenantId;
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE units SET
  code = @Code,
  name = @Name,
  decimals = @Decimals,
  allows_fractional = @AllowsFractional,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;",
            entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A caller-set Id and CreatedAtUtc survive, but the tenant and UpdatedAtUtc are always
    /// replaced. With an empty Id and a default CreatedAtUtc at clock time T, the unit gets a new
    /// Guid and T in both timestamps.
    /// </summary>
    private void FillAuditOnInsert(Unit entity)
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
