/*
 * Records payments to suppliers in supplier_payments through Dapper and the unit of work's
 * transaction, and queues an outbox record after each insert or update. Audit fields are filled
 * before the insert, so the row and the outbox payload share the same id, tenant and times.
 */
using Dapper;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Purchasing;

namespace Pellenex.Persistence.Repositories;

internal sealed class SupplierPaymentRepository : DapperRepositoryBase<SupplierPayment>, ISupplierPaymentRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public SupplierPaymentRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _tenant = tenant; _clock = clock; }

    protected override string TableName => "supplier_payments";

    public override async Task InsertAsync(SupplierPayment entity, CancellationToken ct = default)
    {
        FillAudit(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO supplier_payments
 (id, tenant_id, supplier_id, amount, note, paid_at_utc, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
 (@Id, @TenantId, @SupplierId, @Amount, @Note, @PaidAtUtc, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);",
            entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(SupplierPayment entity, CancellationToken ct = default)
    {
        // Only UpdatedAtUtc is refreshed. Created fields and the tenant are left out of the SET
        // list and keep their stored values, and the row is matched on the entity's own TenantId.
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE supplier_payments SET supplier_id = @SupplierId, amount = @Amount, note = @Note,
 paid_at_utc = @PaidAtUtc, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;",
            entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Works like the invoice repositories, but a payment without a paid time also gets the current
    /// time: a payment inserted with PaidAtUtc unset is recorded as paid at the moment of insert.
    /// With a single clock read, all three times are then equal.
    /// </summary>
    private void FillAudit(SupplierPayment entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = now;
        if (entity.PaidAtUtc == default) entity.PaidAtUtc = now;
    }
}
