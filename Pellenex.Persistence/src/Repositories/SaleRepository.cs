/*
 * Reads and writes sales rows in PostgreSQL through Dapper, using the unit of work's connection
 * and transaction for every statement. Every read filters by the current tenant and skips
 * soft-deleted rows. Writes fill audit fields, store the status enum as text and then enqueue an
 * outbox message carrying the serialized sale. The open-table summary query returns one row per
 * open sale that has a table, then fans rows out so each table of a merged group gets its own row.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Dapper;
using Npgsql;

namespace Pellenex.Persistence.Repositories;

/// <summary>Fiş (sales) repository — PG adlarına çeviri.</summary>
internal sealed class SaleRepository : DapperRepositoryBase<Sale>, ISaleRepository
{
    /// <summary>
    /// Current tenant; stamped onto inserted sales and used to scope updates.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Clock used for the timestamps set on insert and update.
    /// </summary>
    private readonly IClock _clock;

    public SaleRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "sales";

    /// <summary>
    /// Row-locks the sale until the surrounding transaction ends, so it must run inside
    /// Uow.Transaction for the lock to outlast the statement.
    /// </summary>
    public async Task<Sale?> LockForUpdateAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM sales WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false FOR UPDATE;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Sale>(
            new CommandDefinition(sql, new { Id = id, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no live sale in this tenant has the number; LIMIT 1 keeps
    /// QuerySingleOrDefault from throwing when duplicates exist.
    /// </summary>
    public async Task<Sale?> GetByNumberAsync(string number, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM sales WHERE number = @Number AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Sale>(
            new CommandDefinition(sql, new { Number = number, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists a cash session's sales, newest opened first.
    /// </summary>
    public async Task<IReadOnlyList<Sale>> ListBySessionAsync(Guid cashSessionId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT * FROM sales
WHERE cash_session_id = @CashSessionId AND tenant_id = @TenantId AND is_deleted = false
ORDER BY opened_at_utc DESC;";
        var rows = await Uow.Connection.QueryAsync<Sale>(
            new CommandDefinition(sql, new { CashSessionId = cashSessionId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Lists open sales tied to a table, oldest opened first.
    /// </summary>
    public async Task<IReadOnlyList<Sale>> ListOpenWithTableAsync(CancellationToken ct = default)
    {
        const string sql = @"
SELECT * FROM sales
WHERE status = 'Open' AND table_id IS NOT NULL AND tenant_id = @TenantId AND is_deleted = false
ORDER BY opened_at_utc;";
        var rows = await Uow.Connection.QueryAsync<Sale>(
            new CommandDefinition(sql, new { TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// LIMIT 1 makes this return an arbitrary match rather than throw if several open sales share
    /// the table.
    /// </summary>
    public async Task<Sale?> FindOpenByTableAsync(Guid tableId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT * FROM sales
WHERE table_id = @TableId AND status = 'Open' AND tenant_id = @TenantId AND is_deleted = false
LIMIT 1;";
        return await Uow.Connection.QuerySingleOrDefaultAsync<Sale>(
            new CommandDefinition(sql, new { TableId = tableId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the table-plan view: one row per open tabled sale, with cashier and waiter names,
    /// open visit data, kitchen item counts per status and held-item count; merged tables then get
    /// copies.
    /// </summary>
    public async Task<IReadOnlyList<OpenTableSummary>> ListOpenTableSummariesAsync(CancellationToken ct = default)
    {
        // Mutfak kalemleri adisyon başına durumlarına göre sayılır (Pending/Preparing/Ready/Served).
        // Perf: alt sorgular artık açık adisyonla sınırlı (LATERAL) — tüm geçmiş kalemler toplanmıyor.
        const string sql = @"
SELECT
  s.id              AS SaleId,
  s.table_id        AS TableId,
  s.opened_at_utc   AS OpenedAtUtc,
  s.grand_total     AS GrandTotal,
  s.paid_total      AS PaidTotal,
  s.cashier_id      AS CashierId,
  s.warehouse_id    AS WarehouseId,
  u.full_name       AS CashierName,
  COALESCE(agg.items_pending,   0) AS ItemsPending,
  COALESCE(agg.items_preparing, 0) AS ItemsPreparing,
  COALESCE(agg.items_ready,     0) AS ItemsReady,
  COALESCE(agg.items_served,    0) AS ItemsServed,
  s.bill_requested_at_utc          AS BillRequestedAtUtc,
  v.id                             AS VisitId,
  v.guest_count                    AS GuestCount,
  v.waiter_user_id                 AS WaiterUserId,
  w.full_name                      AS WaiterName,
  v.opened_at_utc                  AS VisitOpenedAtUtc,
  true                             AS HasSale,
  (SELECT COUNT(*)::int FROM sale_items hi
     WHERE hi.sale_id = s.id AND hi.prep_state = 'Held' AND hi.is_deleted = false) AS HeldItemCount
FROM sales s
LEFT JOIN users u ON u.id = s.cashier_id AND u.is_deleted = false
LEFT JOIN table_visits v ON v.sale_id = s.id AND v.status = 'Open' AND v.is_deleted = false
LEFT JOIN users w ON w.id = v.waiter_user_id AND w.is_deleted = false
-- Perf: yalnız açık adisyonların fişleri toplanır (LATERAL); eski hali tüm geçmiş mutfak kalemlerini
-- grupluyordu ve masa planı yoklaması (3 sn) büyük veride her turda yüz binlerce satır tarıyordu.
LEFT JOIN LATERAL (
  SELECT
    SUM(CASE WHEN kti.status = 'Pending'   THEN 1 ELSE 0 END) AS items_pending,
    SUM(CASE WHEN kti.status = 'Preparing' THEN 1 ELSE 0 END) AS items_preparing,
    SUM(CASE WHEN kti.status = 'Ready'     THEN 1 ELSE 0 END) AS items_ready,
    SUM(CASE WHEN kti.status = 'Served'    THEN 1 ELSE 0 END) AS items_served
  FROM kitchen_tickets kt
  INNER JOIN kitchen_ticket_items kti ON kti.ticket_id = kt.id
  WHERE kt.sale_id = s.id AND kt.is_deleted = false AND kti.is_deleted = false
) agg ON true
WHERE s.status = 'Open' AND s.table_id IS NOT NULL AND s.tenant_id = @TenantId AND s.is_deleted = false
ORDER BY s.opened_at_utc;";

        // The SQL aliases match OpenTableSummary property names, which is how Dapper maps the
        // columns. The LATERAL aggregate gives NULL sums for a sale without kitchen tickets, so
        // COALESCE turns those counts into 0.
        var rows = await Uow.Connection.QueryAsync<OpenTableSummary>(
            new CommandDefinition(sql, new { TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Materialized so rows can be both scanned for ids and copied below.
        var list = rows.AsList();

        // Birleştirilmiş masa grupları: grubun diğer masaları için satır kopyalanır; her kopya aynı adisyonu
        // gösterir ve grup bilgisi gruptaki her masaya aynı şekilde yansır.
        var saleIds = list.Where(r => r.VisitId != null).Select(r => r.VisitId!.Value).Distinct().ToList();
        // The distinct open-visit ids gathered just above are looked up here; the result maps each
        // visit id to its member tables.
        var groups = await TableGroupInfo.LoadAsync(Uow.Connection, Uow.Transaction, Tenant.TenantId, saleIds, ct).ConfigureAwait(false);
        // Starts at the base count; merged groups make the final list longer.
        var full = new List<OpenTableSummary>(list.Count);
        foreach (var row in list)
        {
            full.Add(row);
            // Rows with no open visit, no group entry, or a single-member group are kept as they
            // are.
            if (row.VisitId is not Guid visitId || !groups.TryGetValue(visitId, out var members) || members.Count < 2) continue;
            // Example: a visit merged across tables A, B and C, read on A's row, builds group info
            // from A's view of all three members.
            var info = TableGroupInfo.From(row.TableId, members);
            // The original row gets the same group info as its copies.
            info.ApplyTo(row);
            // Skips the row's own table so it is not duplicated; in the example B and C each get a
            // copy.
            foreach (var m in members.Where(m => m.TableId != row.TableId))
            {
                // The copy points at the other table but shows the same sale, totals and kitchen
                // counts.
                var twin = TableGroupInfo.CloneForTable(row, m.TableId);
                info.ApplyTo(twin);
                full.Add(twin);
            }
        }
        // Each original row is followed directly by its group copies, so the opened-time order
        // holds per sale.
        return full;
    }

    /// <summary>
    /// Fills id, tenant and timestamps, inserts every column including fiscal and fulfillment
    /// fields, then enqueues an insert outbox message.
    /// </summary>
    public override async Task InsertAsync(Sale entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        // Dapper would otherwise bind the enum property; the explicit string parameter replaces it
        // so the column gets the enum name.
        var p = new DynamicParameters(entity);
        p.Add("Status", entity.Status.ToString(), DbType.String);
        try
        {
            // Runs in Uow.Transaction, so the row is only durable when the unit of work commits.
            await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO sales
  (id, tenant_id, branch_id, number, opened_at_utc, closed_at_utc, status,
   cashier_id, cash_session_id, customer_id, warehouse_id,
   table_id, requires_kitchen, bill_requested_at_utc,
   currency, sub_total, discount_total, tax_total, grand_total, paid_total, change_given, note,
   service_type, fulfillment_status, payment_timing, promised_ready_at_utc, order_no,
   customer_name, customer_phone, delivery_address, delivery_note, fulfillment_updated_at_utc,
   external_source, external_ref,
   fiscal_receipt_no, fiscal_z_no, fiscal_eku_no, fiscal_device_serial, fiscal_document_uuid, fiscal_transaction_id,
   service_charge_waived, cover_waived, service_waiver_reason, service_waived_by, service_waiver_approved_by, service_waived_at_utc,
   is_manual_entry,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @Number, @OpenedAtUtc, @ClosedAtUtc, @Status,
   @CashierId, @CashSessionId, @CustomerId, @WarehouseId,
   @TableId, @RequiresKitchen, @BillRequestedAtUtc,
   @Currency, @SubTotal, @DiscountTotal, @TaxTotal, @GrandTotal, @PaidTotal, @ChangeGiven, @Note,
   @ServiceType, @FulfillmentStatus, @PaymentTiming, @PromisedReadyAtUtc, @OrderNo,
   @CustomerName, @CustomerPhone, @DeliveryAddress, @DeliveryNote, @FulfillmentUpdatedAtUtc,
   @ExternalSource, @ExternalRef,
   @FiscalReceiptNo, @FiscalZNo, @FiscalEkuNo, @FiscalDeviceSerial, @FiscalDocumentUuid, @FiscalTransactionId,
   @ServiceChargeWaived, @CoverWaived, @ServiceWaiverReason, @ServiceWaivedBy, @ServiceWaiverApprovedBy, @ServiceWaivedAtUtc,
   @IsManualEntry,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
", p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation
                                              && ex.ConstraintName == "ux_sales_open_table")
        {
            // Eşzamanlı OpenForTableAsync yarışında 2. insert bu partial unique index'i tetikler:
            // 500 unhandled yerine OpenTableConflictException (409 + 'Bu masa zaten açık').
            throw new OpenTableConflictException(ex);
        }

        // Reached only after a successful insert; a conflict or any other database error skips the
        // outbox message.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites mutable columns and stamps the update time. Tenant, branch, creation audit,
    /// fulfillment fields and is_deleted are not in the SET list and keep their stored values.
    /// </summary>
    public override async Task UpdateAsync(Sale entity, CancellationToken ct = default)
    {
        // The update time always comes from the clock, whatever the caller set.
        entity.UpdatedAtUtc = _clock.UtcNow;
        var p = new DynamicParameters(entity);
        p.Add("Status", entity.Status.ToString(), DbType.String);
        // Scopes the WHERE to the context tenant rather than entity.TenantId, so a sale of another
        // tenant matches no row.
        p.Add("CurrentTenantId", _tenant.TenantId);
        // Fiscal columns use COALESCE: a null property keeps the stored value, so once recorded
        // they cannot be cleared through this method.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE sales SET
  number = @Number,
  opened_at_utc = @OpenedAtUtc,
  closed_at_utc = @ClosedAtUtc,
  status = @Status,
  cashier_id = @CashierId,
  cash_session_id = @CashSessionId,
  customer_id = @CustomerId,
  warehouse_id = @WarehouseId,
  table_id = @TableId,
  requires_kitchen = @RequiresKitchen,
  bill_requested_at_utc = @BillRequestedAtUtc,
  currency = @Currency,
  sub_total = @SubTotal,
  discount_total = @DiscountTotal,
  tax_total = @TaxTotal,
  grand_total = @GrandTotal,
  paid_total = @PaidTotal,
  change_given = @ChangeGiven,
  note = @Note,
  fiscal_receipt_no = COALESCE(@FiscalReceiptNo, fiscal_receipt_no),
  fiscal_z_no = COALESCE(@FiscalZNo, fiscal_z_no),
  fiscal_eku_no = COALESCE(@FiscalEkuNo, fiscal_eku_no),
  fiscal_device_serial = COALESCE(@FiscalDeviceSerial, fiscal_device_serial),
  fiscal_document_uuid = COALESCE(@FiscalDocumentUuid, fiscal_document_uuid),
  fiscal_transaction_id = COALESCE(@FiscalTransactionId, fiscal_transaction_id),
  service_charge_waived = @ServiceChargeWaived,
  cover_waived = @CoverWaived,
  service_waiver_reason = @ServiceWaiverReason,
  service_waived_by = @ServiceWaivedBy,
  service_waiver_approved_by = @ServiceWaiverApprovedBy,
  service_waived_at_utc = @ServiceWaivedAtUtc,
  is_manual_entry = @IsManualEntry,
  updated_at_utc = @UpdatedAtUtc,
  updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @CurrentTenantId;
", p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Enqueued after the UPDATE without checking how many rows it changed.
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Prepares a new sale before insert; callers may leave id and times unset.
    /// </summary>
    private void FillAuditOnInsert(Sale entity)
    {
        // An empty id is replaced; a caller-supplied id is kept.
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        // The tenant is always overwritten with the context tenant.
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // Creation and open times are set only when still default, so imported or backdated values
        // are kept.
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.OpenedAtUtc == default) entity.OpenedAtUtc = now;
        // The update time always equals the insert time here.
        entity.UpdatedAtUtc = now;
    }
}
