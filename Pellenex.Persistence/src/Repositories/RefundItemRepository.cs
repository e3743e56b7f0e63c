/*
 * Reads and writes refund line rows in refund_items through Dapper, using the unit of work's
 * connection and transaction. Inserts and updates stamp audit fields, run the SQL, then enqueue a
 * serialized copy of the entity to the outbox, tagged "insert" or "update". Two aggregation
 * queries join each line to its refund header. They total the non-deleted lines of one sale per
 * original sale item, limited to the current tenant.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Application.Abstractions;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class RefundItemRepository : DapperRepositoryBase<RefundItem>, IRefundItemRepository
{
    /// <summary>
    /// Supplies the tenant id that inserts stamp onto each line and that the aggregation and update
    /// queries filter by.
    /// </summary>
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public RefundItemRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _tenant = tenant; _clock = clock; }

    protected override string TableName => "refund_items";

    /// <summary>
    /// Returns a refund's non-deleted lines ordered by line_number. An unknown refund id gives an
    /// empty list. The query runs in the current transaction, so it can see lines written earlier
    /// in it.
    /// </summary>
    public async Task<IReadOnlyList<RefundItem>> ListByRefundAsync(Guid refundId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM refund_items
            WHERE refund_id = @RefundId AND is_deleted = false
            ORDER BY line_number;
            """;
        var rows = await Uow.Connection.QueryAsync<RefundItem>(
            new CommandDefinition(sql, new { RefundId = refundId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Totals the refunded quantity per original sale item across all non-deleted refunds of one
    /// sale. For example, refunds returning 1 and 2 units of the same item give that item 3. Lines
    /// with no original sale item are skipped. Both the header and the line must be in the current
    /// tenant.
    /// </summary>
    public async Task<Dictionary<Guid, decimal>> SumRefundedQuantityBySaleAsync(Guid originalSaleId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT ri.original_sale_item_id AS SaleItemId, SUM(ri.quantity) AS Quantity
            FROM refund_items ri
            INNER JOIN refunds r ON r.id = ri.refund_id
            WHERE r.original_sale_id = @OriginalSaleId
              AND r.tenant_id = @TenantId AND r.is_deleted = false
              AND ri.tenant_id = @TenantId AND ri.is_deleted = false
              AND ri.original_sale_item_id IS NOT NULL
            GROUP BY ri.original_sale_item_id;
            """;
        var rows = await Uow.Connection.QueryAsync<RefundQuantityRow>(
            new CommandDefinition(sql, new { OriginalSaleId = originalSaleId, TenantId = _tenant.TenantId },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // GROUP BY makes each SaleItemId unique, so ToDictionary meets no duplicate key. A sale
        // with no refunds gives an empty dictionary.
        return rows.ToDictionary(x => x.SaleItemId, x => x.Quantity);
    }

    /// <summary>
    /// Uses the same filters and grouping as the quantity query, but also sums line totals and tax
    /// amounts, so all three figures come back in one round trip.
    /// </summary>
    public async Task<Dictionary<Guid, RefundItemTotals>> SumRefundedTotalsBySaleAsync(Guid originalSaleId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT ri.original_sale_item_id AS SaleItemId,
                   SUM(ri.quantity) AS Quantity,
                   SUM(ri.line_total) AS LineTotal,
                   SUM(ri.tax_amount) AS TaxAmount
            FROM refund_items ri
            INNER JOIN refunds r ON r.id = ri.refund_id
            WHERE r.original_sale_id = @OriginalSaleId
              AND r.tenant_id = @TenantId AND r.is_deleted = false
              AND ri.tenant_id = @TenantId AND ri.is_deleted = false
              AND ri.original_sale_item_id IS NOT NULL
            GROUP BY ri.original_sale_item_id;
            """;
        var rows = await Uow.Connection.QueryAsync<RefundTotalsRow>(
            new CommandDefinition(sql, new { OriginalSaleId = originalSaleId, TenantId = _tenant.TenantId },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.ToDictionary(x => x.SaleItemId, x => new RefundItemTotals(x.Quantity, x.LineTotal, x.TaxAmount));
    }

    private sealed class RefundQuantityRow
    {
        public Guid SaleItemId { get; set; }
        public decimal Quantity { get; set; }
    }

    private sealed class RefundTotalsRow
    {
        public Guid SaleItemId { get; set; }
        public decimal Quantity { get; set; }
        public decimal LineTotal { get; set; }
        public decimal TaxAmount { get; set; }
    }

    /// <summary>
    /// FillAuditOnInsert must run first, because Dapper binds the entity's current property values.
    /// </summary>
    public override async Task InsertAsync(RefundItem entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        const string sql = """
            INSERT INTO refund_items
              (id, tenant_id, refund_id, original_sale_item_id, product_id, product_name_snapshot,
               unit_id, tax_id, quantity, unit_price,
               tax_rate, tax_amount, line_total, line_number,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @RefundId, @OriginalSaleItemId, @ProductId, @ProductNameSnapshot,
               @UnitId, @TaxId, @Quantity, @UnitPrice,
               @TaxRate, @TaxAmount, @LineTotal, @LineNumber,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Reached only if the INSERT did not throw, so the serialized copy carries the filled-in
        // id and timestamps.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the columns listed in SET change, so tenant_id, the created fields and is_deleted keep
    /// their stored values.
    /// </summary>
    public override async Task UpdateAsync(RefundItem entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE refund_items SET
              original_sale_item_id = @OriginalSaleItemId,
              product_id = @ProductId,
              product_name_snapshot = @ProductNameSnapshot,
              unit_id = @UnitId,
              tax_id = @TaxId,
              quantity = @Quantity,
              unit_price = @UnitPrice,
              tax_rate = @TaxRate,
              tax_amount = @TaxAmount,
              line_total = @LineTotal,
              line_number = @LineNumber,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CurrentTenantId;
            """;
        var parameters = new DynamicParameters(entity);
        // The filter takes the tenant from the context, not from entity.TenantId. A row of another
        // tenant is therefore left unchanged.
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Assigns a new Guid only when Id is empty and always overwrites TenantId from the context.
    /// CreatedAtUtc is set only while unset, and UpdatedAtUtc always takes the same instant.
    /// </summary>
    private void FillAuditOnInsert(RefundItem entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
