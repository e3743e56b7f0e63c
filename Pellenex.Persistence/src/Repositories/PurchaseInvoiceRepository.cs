/*
 * Stores purchase invoice headers in purchase_invoices with Dapper, inside the unit of work's
 * transaction, and queues an outbox record after each insert or update. Queries are scoped to the
 * current tenant and ignore soft-deleted rows. Listing takes optional date and supplier filters,
 * and a separate check finds whether a supplier's invoice number is already in use.
 */
using System.Data;
using Dapper;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Purchasing;

namespace Pellenex.Persistence.Repositories;

internal sealed class PurchaseInvoiceRepository : DapperRepositoryBase<PurchaseInvoice>, IPurchaseInvoiceRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public PurchaseInvoiceRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _tenant = tenant; _clock = clock; }

    protected override string TableName => "purchase_invoices";

    /// <summary>
    /// True when a live invoice with exactly this number already exists for the supplier in the
    /// current tenant. Soft-deleted invoices do not count, so their numbers can be reused.
    /// </summary>
    public Task<bool> ExistsBySupplierAndInvoiceNoAsync(Guid supplierId, string invoiceNo, CancellationToken ct = default)
        => Uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(
            @"SELECT EXISTS(
            SELECT 1 FROM purchase_invoices
            WHERE tenant_id = @TenantId AND supplier_id = @SupplierId
              AND invoice_no = @InvoiceNo AND is_deleted = false);",
            new { TenantId = _tenant.TenantId, SupplierId = supplierId, InvoiceNo = invoiceNo },
            Uow.Transaction, cancellationToken: ct));

    public async Task<IReadOnlyList<PurchaseInvoice>> ListAsync(
        DateOnly? from, DateOnly? to, Guid? supplierId, CancellationToken ct = default)
    {
        // Each parameter gets an explicit type, so the database can resolve it even when the value
        // is null.
        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId);
        p.Add("From", from, DbType.Date);
        p.Add("To", to, DbType.Date);
        p.Add("SupplierId", supplierId, DbType.Guid);

        // A null filter makes its condition true, so that filter is skipped. Both date bounds are
        // inclusive: passing only from returns invoices on or after that day, from every supplier.
        // Results come newest invoice date first, with ties broken by newest creation time.
        var rows = await Uow.Connection.QueryAsync<PurchaseInvoice>(new CommandDefinition(@"
SELECT * FROM purchase_invoices
WHERE tenant_id = @TenantId AND is_deleted = false
  AND (@From IS NULL OR invoice_date >= @From)
  AND (@To IS NULL OR invoice_date <= @To)
  AND (@SupplierId IS NULL OR supplier_id = @SupplierId)
ORDER BY invoice_date DESC, created_at_utc DESC;",
            p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(PurchaseInvoice entity, CancellationToken ct = default)
    {
        // Must run before the insert so the generated id and the context tenant reach both the row
        // and the outbox payload.
        FillAudit(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO purchase_invoices
 (id, tenant_id, branch_id, supplier_id, invoice_no, invoice_date, due_date, is_on_account,
  sub_total, tax_total, grand_total, discount_total, tax_inclusive, affects_cost,
  note, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
 (@Id, @TenantId, @BranchId, @SupplierId, @InvoiceNo, @InvoiceDate, @DueDate, @IsOnAccount,
  @SubTotal, @TaxTotal, @GrandTotal, @DiscountTotal, @TaxInclusive, @AffectsCost,
  @Note, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);",
            entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(PurchaseInvoice entity, CancellationToken ct = default)
    {
        // branch_id, tenant, created fields and is_deleted are not in the SET list, so an update
        // never moves an invoice to another branch. The row is matched on the entity's own
        // TenantId, not the context's.
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE purchase_invoices SET
 supplier_id = @SupplierId, invoice_no = @InvoiceNo, invoice_date = @InvoiceDate, due_date = @DueDate,
 is_on_account = @IsOnAccount, sub_total = @SubTotal, tax_total = @TaxTotal, grand_total = @GrandTotal,
 discount_total = @DiscountTotal, tax_inclusive = @TaxInclusive, affects_cost = @AffectsCost,
 note = @Note, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;",
            entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update",
            OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fills only an empty id and default timestamps, so values the caller already set survive. The
    /// tenant is always overwritten from the context.
    /// </summary>
    private void FillAudit(PurchaseInvoice entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = now;
    }
}
