/*
 * Persists tax records for the current tenant through Dapper, on the unit of work's connection and
 * transaction, and enqueues an outbox record after each insert or update. Lookups and updates are
 * limited to the tenant id from the tenant context. Inserts stamp that tenant onto the entity
 * before writing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class TaxRepository(
    IUnitOfWork uow,
    IOutboxEnqueuer outbox,
    ITenantContext tenant,
    IClock clock)
    : DapperRepositoryBase<Tax>(uow, outbox, tenant), ITaxRepository
{
    private readonly ITenantContext _tenant = tenant;   // ← tenant-örnekten
    private readonly IClock _clock = clock;

    protected override string TableName => "taxes";

    public async Task<Tax?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        // Matches a code only within the current tenant and ignores soft-deleted rows; when
        // nothing matches, the result is null.
        const string sql = "SELECT * FROM taxes WHERE code = @Code AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;";
        var command = new CommandDefinition(sql, new { Code = code, TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct);
        return await Uow.Connection.QuerySingleOrDefaultAsync<Tax>(command).ConfigureAwait(false);
    }

    public override async Task InsertAsync(Tax entity, CancellationToken ct = default)
    {
        // Fills Id, TenantId and the timestamps before the INSERT reads them from the entity.
        FillAuditOnInsert(entity);

        const string sql = @"
INSERT INTO taxes
  (id, tenant_id, name, code, rate, is_inclusive,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @Name, @Code, @Rate, @IsInclusive,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);";

        var command = new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct);
        await Uow.Connection.ExecuteAsync(command).ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Tax entity, CancellationToken ct = default)
    {
        // The time is stamped before the SQL runs and before the outbox payload is built, so both
        // carry the same value.
        entity.UpdatedAtUtc = _clock.UtcNow;

        const string sql = @"
UPDATE taxes SET
  name = @Name,
  code = @Code,
  rate = @Rate,
  is_inclusive = @IsInclusive,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @CurrentTenantId;";

        // Filtering on CurrentTenantId instead of the entity's TenantId means a tax that belongs
        // to another tenant is never changed; an unmatched id changes nothing.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        var command = new CommandDefinition(sql, parameters, Uow.Transaction, cancellationToken: ct);
        await Uow.Connection.ExecuteAsync(command).ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(Tax entity)
    {
        // A preset Id and CreatedAtUtc are kept. TenantId and UpdatedAtUtc are always replaced.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
