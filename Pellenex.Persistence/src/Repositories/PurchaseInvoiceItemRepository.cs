/*
 * Reads and writes purchase invoice line items in purchase_invoice_items through Dapper, using the
 * connection and transaction held by the unit of work. Reads are limited to the current tenant and
 * skip soft-deleted rows. Each insert or update runs its SQL and then queues a change record for
 * the same row in the outbox. On insert, audit data must be filled first, because the generated id
 * and the tenant are written to the table and also carried in the serialized outbox message.
 */
using Dapper;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Purchasing;

namespace Pellenex.Persistence.Repositories;

internal sealed class PurchaseInvoiceItemRepository : DapperRepositoryBase<PurchaseInvoiceItem>, IPurchaseInvoiceItemRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public PurchaseInvoiceItemRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _tenant = tenant; _clock = clock; }

    protected override string TableName => "purchase_invoice_items";

    /// <summary>
    /// Returns the live lines of one invoice for the current tenant, sorted by line_number. An
    /// unknown invoice id gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseInvoiceItem>> ListByInvoiceAsync(Guid invoiceId, CancellationToken ct = default)
    {
        var rows = await Uow.Connection.QueryAsync<PurchaseInvoiceItem>(new CommandDefinition(@"
SELECT * FROM purchase_invoice_items
WHERE tenant_id = @TenantId AND purchase_invoice_id = @InvoiceId AND is_deleted = false
ORDER BY line_number;",
            new { TenantId = _tenant.TenantId, InvoiceId = invoiceId },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(PurchaseInvoiceItem entity, CancellationToken ct = default)
    {
        // Runs first so the id, tenant and timestamps are present in both the inserted row and the
        // serialized outbox payload.
        FillAudit(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO purchase_invoice_items
 (id, tenant_id, purchase_invoice_id, product_id, product_name_snapshot, quantity, unit_cost,
  tax_rate, discount, line_total, line_number, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
 (@Id, @TenantId, @PurchaseInvoiceId, @ProductId, @ProductNameSnapshot, @Quantity, @UnitCost,
  @TaxRate, @Discount, @LineTotal, @LineNumber, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);",
            entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(PurchaseInvoiceItem entity, CancellationToken ct = default)
    {
        // Stamped before the statement so the stored row and the outbox payload carry the same
        // time. Created fields, tenant, invoice link and is_deleted are not in the SET list, so
        // they keep their stored values.
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE purchase_invoice_items SET
 product_id = @ProductId, product_name_snapshot = @ProductNameSnapshot, quantity = @Quantity,
 unit_cost = @UnitCost, tax_rate = @TaxRate, discount = @Discount, line_total = @LineTotal, line_number = @LineNumber,
 updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;",
            entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps an id or timestamp the caller already set, but always replaces the tenant with the one
    /// from the context. The clock is read once, so a new item gets equal created and updated
    /// times.
    /// </summary>
    private void FillAudit(PurchaseInvoiceItem entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = now;
    }
}
