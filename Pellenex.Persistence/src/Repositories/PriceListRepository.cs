/*
 * Reads and writes price lists for the current tenant with Dapper, running every statement on the
 * unit of work's connection and transaction. Queries filter on the tenant id from the tenant
 * context and skip soft-deleted rows. An insert first fills the id, tenant and timestamps on the
 * entity, then runs the SQL, then enqueues an outbox record holding the serialized entity. An
 * update stamps the time and follows the same SQL-then-outbox order.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class PriceListRepository(
    IUnitOfWork uow,
    IOutboxEnqueuer outbox,
    ITenantContext tenant,
    IClock clock)
    : DapperRepositoryBase<PriceList>(uow, outbox, tenant), IPriceListRepository
{
    private readonly ITenantContext _tenant = tenant;   // ← tenant-örnekten
    private readonly IClock _clock = clock;

    protected override string TableName => "price_lists";

    public async Task<PriceList?> GetDefaultAsync(CancellationToken ct = default)
    {
        // There is no ORDER BY, so if several rows are marked default, LIMIT 1 returns any one of
        // them; when no row matches, the result is null.
        const string sql = "SELECT * FROM price_lists WHERE is_default = true AND is_deleted = false AND tenant_id = @TenantId LIMIT 1;";
        var command = new CommandDefinition(sql, new { TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct);
        return await Uow.Connection.QuerySingleOrDefaultAsync<PriceList>(command).ConfigureAwait(false);
    }

    public override async Task<IReadOnlyList<PriceList>> ListAsync(CancellationToken ct = default)
    {
        // Sorting by is_default DESC puts the default list first, because true sorts above false;
        // the remaining lists follow by name.
        const string sql = "SELECT * FROM price_lists WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY is_default DESC, name;";
        var command = new CommandDefinition(sql, new { TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct);
        var items = await Uow.Connection.QueryAsync<PriceList>(command).ConfigureAwait(false);
        return items.AsList();
    }

    public override async Task InsertAsync(PriceList entity, CancellationToken ct = default)
    {
        // This must run before the command is built, because the INSERT reads Id, TenantId and the
        // timestamps straight from the entity.
        FillAuditOnInsert(entity);

        const string sql = @"
INSERT INTO price_lists
  (id, tenant_id, name, currency, is_default, is_active,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @Name, @Currency, @IsDefault, @IsActive,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);";

        var command = new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct);
        await Uow.Connection.ExecuteAsync(command).ConfigureAwait(false);

        // The outbox record is enqueued after the insert, so its payload carries the generated id
        // and the audit values.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(PriceList entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;

        const string sql = @"
UPDATE price_lists SET
  name = @Name,
  currency = @Currency,
  is_default = @IsDefault,
  is_active = @IsActive,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @CurrentTenantId;";

        // CurrentTenantId is a separate parameter name, so the filter uses the context's tenant
        // rather than entity.TenantId; an id that belongs to another tenant updates no row. The
        // created columns, tenant_id and is_deleted keep their stored values.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        var command = new CommandDefinition(sql, parameters, Uow.Transaction, cancellationToken: ct);
        await Uow.Connection.ExecuteAsync(command).ConfigureAwait(false);

        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAuditOnInsert(PriceList entity)
    {
        // A preset Id and a non-default CreatedAtUtc are kept. TenantId and UpdatedAtUtc are
        // always overwritten.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
