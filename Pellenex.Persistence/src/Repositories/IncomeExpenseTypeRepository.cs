/*
 * Persists income/expense types with Dapper inside the current unit of work and queues an outbox
 * entry after each insert or update. InsertAsync stamps the tenant and fills a missing id and
 * timestamps through FillAudit before writing. UpdateAsync only refreshes UpdatedAtUtc and relies
 * on the entity's own Id and TenantId to select the row. Both send Kind as its enum name and
 * serialize the whole entity to the outbox under TableName.
 */
using System.Transactions;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Finance;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Income/Expense type taxonomy-лукап (см. IIncomeExpenseTypeRepository).</summary>
internal sealed class IncomeExpenseTypeRepository : DapperRepositoryBase<IncomeExpenseType>, IIncomeExpenseTypeRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public IncomeExpenseTypeRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _tenant = tenant; _clock = clock; }

    protected override string TableName => "income_expense_types";

    public override async Task InsertAsync(IncomeExpenseType entity, CancellationToken ct = default)
    {
        FillAudit(entity);
        // Every entity property becomes a parameter, and Kind is added again as the enum member's
        // name, so the kind column receives text rather than the enum's number.
        var p = new DynamicParameters(entity);          // записываемые поля = properties (+ Kind@String ниже)
        p.Add("Kind", entity.Kind.ToString(), System.Data.DbType.String);

        const string sql = @"
INSERT INTO income_expense_types
 (id, tenant_id, name, kind, is_active, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
VALUES
 (@Id, @TenantId, @Name, @Kind, @IsActive, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);";

        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // The entry is queued only after the INSERT returns, so a failed write throws before any
        // outbox entry exists.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(IncomeExpenseType entity, CancellationToken ct = default)
    {
        // FillAudit is skipped here, so Id and TenantId must already be set. Because is_deleted is
        // among the written columns, this call also writes soft deletes.
        entity.UpdatedAtUtc = _clock.UtcNow;
        var p = new DynamicParameters(entity);
        p.Add("Kind", entity.Kind.ToString(), System.Data.DbType.String);

        const string sql = @"
UPDATE income_expense_types SET
 name = @Name, kind = @Kind, is_active = @IsActive, updated_at_utc = @UpdatedAtUtc,
 updated_by = @UpdatedBy, is_deleted = @IsDeleted
WHERE id = @Id AND tenant_id = @TenantId;";

        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, p, transaction: Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void FillAudit(IncomeExpenseType entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        // Both missing timestamps take the same single clock reading.
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = now;
    }
}
