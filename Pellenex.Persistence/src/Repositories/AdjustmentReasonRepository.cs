/*
 * Reads and writes the current tenant's adjustment reasons with Dapper on the unit of work's
 * connection and transaction. Lookups return only active, non-deleted reasons of a given kind;
 * InsertAsync and UpdateAsync write the row and then enqueue the serialized entity to the outbox,
 * with Fill stamping id, tenant and timestamps before an insert.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class AdjustmentReasonRepository : DapperRepositoryBase<AdjustmentReason>, IAdjustmentReasonRepository
{
    private readonly IClock _clock;
    public AdjustmentReasonRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) => _clock = clock;
    protected override string TableName => "adjustment_reasons";

    /// <summary>
    /// LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing if several active rows share a kind
    /// and code; no match returns null.
    /// </summary>
    public async Task<AdjustmentReason?> FindActiveAsync(string kind, string code, CancellationToken ct = default)
        => await Uow.Connection.QuerySingleOrDefaultAsync<AdjustmentReason>(new CommandDefinition(@"
SELECT * FROM adjustment_reasons
WHERE tenant_id = @TenantId AND kind = @Kind AND code = @Code
  AND is_active = true AND is_deleted = false LIMIT 1;", new { TenantId = Tenant.TenantId, Kind = kind, Code = code }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    /// <summary>
    /// Ordered by sort_order with code breaking ties, so the list order is stable; an unknown kind
    /// gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AdjustmentReason>> ListActiveAsync(string kind, CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<AdjustmentReason>(new CommandDefinition(@"
SELECT * FROM adjustment_reasons
WHERE tenant_id = @TenantId AND kind = @Kind AND is_active = true AND is_deleted = false
ORDER BY sort_order, code;", new { TenantId = Tenant.TenantId, Kind = kind }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    public override async Task InsertAsync(AdjustmentReason entity, CancellationToken ct = default)
    {
        Fill(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO adjustment_reasons
 (id, tenant_id, code, name, kind, requires_approval, sort_order, is_active,
  created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES (@Id,@TenantId,@Code,@Name,@Kind,@RequiresApproval,@SortOrder,@IsActive,
        @CreatedAtUtc,@CreatedBy,@UpdatedAtUtc,@UpdatedBy,@IsDeleted);", entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The outbox entry follows the insert and is tagged with the table name, row id and
        // operation.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrites every editable column, including is_active, so deactivation goes through here;
    /// tenant, creation fields and soft-deleted rows are left untouched.
    /// </summary>
    public override async Task UpdateAsync(AdjustmentReason entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE adjustment_reasons SET code=@Code,name=@Name,kind=@Kind,requires_approval=@RequiresApproval,
 sort_order=@SortOrder,is_active=@IsActive,updated_at_utc=@UpdatedAtUtc,updated_by=@UpdatedBy
WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false;", entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a caller-set Id and CreatedAtUtc and fills them only when default, but always
    /// overwrites TenantId with the current tenant so the row cannot be written under another
    /// tenant.
    /// </summary>
    private void Fill(AdjustmentReason e)
    {
        if (e.Id == Guid.Empty) e.Id = Guid.NewGuid();
        e.TenantId = Tenant.TenantId;
        e.CreatedAtUtc = e.CreatedAtUtc == default ? _clock.UtcNow : e.CreatedAtUtc;
        e.UpdatedAtUtc = _clock.UtcNow;
    }
}
