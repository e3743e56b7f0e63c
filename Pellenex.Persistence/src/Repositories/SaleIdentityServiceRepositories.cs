/*
 * Two Dapper repositories persist sale line items and payments, running every statement on the
 * unit of work's shared connection and transaction and scoping it to the current tenant. Each
 * write follows the same sequence: stamp audit fields from the injected clock, execute the SQL,
 * then enqueue an outbox record with the table name, row id, operation name and the serialized
 * entity. Sale items can also be row-locked per sale and moved between sales with renumbered
 * lines.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Dapper;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;

namespace Pellenex.Persistence.Repositories;

/// <summary>SaleItem — satış kalemleri. Silme = soft (base).</summary>
internal sealed class SaleItemRepository : DapperRepositoryBase<SaleItem>, ISaleItemRepository
{
    /// <summary>
    /// Read only by FillAuditOnInsert to stamp TenantId on new rows; the queries use the inherited
    /// Tenant property.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Single source of UTC timestamps for CreatedAtUtc and UpdatedAtUtc.
    /// </summary>
    private readonly IClock _clock;

    public SaleItemRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "sale_items";

    /// <summary>
    /// Returns only non-deleted items of the sale for the current tenant, ordered by line_number.
    /// It runs inside the current transaction, so it also sees rows written earlier in the same
    /// unit of work.
    /// </summary>
    public async Task<IReadOnlyList<SaleItem>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        var sql = """
            SELECT * FROM sale_items
            WHERE sale_id = @SaleId AND tenant_id = @TenantId AND is_deleted = false
            ORDER BY line_number;
            """;
        var rows = await Dapper.SqlMapper.QueryAsync<SaleItem>(
            Uow.Connection, new Dapper.CommandDefinition(sql, new { SaleId = saleId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Satışa bağlı silinmemiş kalemleri FOR UPDATE ile kilitler —
    /// paralel kalem ekleme/iptal aynı satışın toplamlarını tutarsız yapmasın.
    /// </summary>
    public async Task LockBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        // The selected ids are discarded; the statement matters only for the row locks it takes.
        // Those locks last until the unit of work's transaction ends, so it has effect only inside
        // an open transaction, and rows inserted afterwards are not covered.
        var sql = """
            SELECT id FROM sale_items
            WHERE sale_id = @SaleId AND tenant_id = @TenantId AND is_deleted = false
            FOR UPDATE;
            """;
        await Dapper.SqlMapper.QueryAsync<Guid>(
            Uow.Connection,
            new Dapper.CommandDefinition(sql, new { SaleId = saleId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public override async Task InsertAsync(SaleItem entity, CancellationToken ct = default)
    {
        // Must run before the INSERT and the outbox serialization so that the row and the payload
        // carry the same generated Id, tenant and timestamps.
        FillAuditOnInsert(entity);
        var sql = """
            INSERT INTO sale_items
              (id, tenant_id, sale_id, product_id, barcode_used, product_name_snapshot,
               unit_id, tax_id, quantity, unit_price, line_discount,
               tax_rate, tax_amount, tax_inclusive, line_total, line_number, note, is_complimentary,
               base_unit_price, modifier_signature, seat_no, prep_state, course_no, held_at_utc, fired_at_utc, fired_by,
               consumption_policy, recipe_id, split_from_sale_item_id, list_unit_price, price_overridden,
               combo_parent_id, is_combo_header,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @SaleId, @ProductId, @BarcodeUsed, @ProductNameSnapshot,
               @UnitId, @TaxId, @Quantity, @UnitPrice, @LineDiscount,
               @TaxRate, @TaxAmount, @TaxInclusive, @LineTotal, @LineNumber, @Note, @IsComplimentary,
               @BaseUnitPrice, @ModifierSignature, @SeatNo, @PrepState, @CourseNo, @HeldAtUtc, @FiredAtUtc, @FiredBy,
               @ConsumptionPolicy, @RecipeId, @SplitFromSaleItemId, @ListUnitPrice, @PriceOverridden,
               @ComboParentId, @IsComboHeader,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        // Dapper binds each @Name to the SaleItem property of the same name.
        await Dapper.SqlMapper.ExecuteAsync(
            Uow.Connection, new Dapper.CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Reached only if the INSERT did not throw.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the listed columns change. sale_id, pricing-origin, combo, split, recipe, seat and
    /// soft-delete columns keep their inserted values through this method. The COALESCE on the
    /// preparation fields means a null property can never reset them to NULL.
    /// </summary>
    public override async Task UpdateAsync(SaleItem entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        var sql = """
            UPDATE sale_items SET
              product_id = @ProductId,
              barcode_used = @BarcodeUsed,
              product_name_snapshot = @ProductNameSnapshot,
              unit_id = @UnitId,
              tax_id = @TaxId,
              quantity = @Quantity,
              unit_price = @UnitPrice,
              line_discount = @LineDiscount,
              tax_rate = @TaxRate,
              tax_amount = @TaxAmount,
              tax_inclusive = @TaxInclusive,
              line_total = @LineTotal,
              line_number = @LineNumber,
              note = @Note,
              is_complimentary = @IsComplimentary,
              -- R30: hazırlanma alanları yalnız ileri yönde yazılır (NULL gelirse mevcut değer korunur).
              prep_state = COALESCE(@PrepState, prep_state),
              course_no = COALESCE(@CourseNo, course_no),
              held_at_utc = COALESCE(@HeldAtUtc, held_at_utc),
              fired_at_utc = COALESCE(@FiredAtUtc, fired_at_utc),
              fired_by = COALESCE(@FiredBy, fired_by),
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        // Parameters come from the entity's properties; TenantId is added from the current tenant
        // context, which restricts the WHERE match to that tenant's rows. If no row matches, zero
        // rows are updated and no error is raised.
        var p = new Dapper.DynamicParameters(entity);
        p.Add("TenantId", Tenant.TenantId);
        await Dapper.SqlMapper.ExecuteAsync(
            Uow.Connection, new Dapper.CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>Kalemleri kaynak Sale'dan hedef Sale'a taşır (satış birleştirme).</summary>
    public async Task MoveItemsToSaleAsync(Guid sourceSaleId, Guid targetSaleId, int startLineNumber, CancellationToken ct = default)
    {
        // One timestamp shared by every moved row.
        var now = _clock.UtcNow;
        var items = await ListBySaleAsync(sourceSaleId, ct).ConfigureAwait(false);
        var line = startLineNumber;
        foreach (var it in items)
        {
            // RETURNING * yields the updated row, with updated_by set to null. QuerySingleAsync
            // throws if no row comes back, which stops the loop part way; rows moved before that
            // stay changed in the open transaction.
            var moved = await Dapper.SqlMapper.QuerySingleAsync<SaleItem>(
                Uow.Connection, new Dapper.CommandDefinition("""
                    UPDATE sale_items SET
                      sale_id = @TargetSaleId,
                      line_number = @LineNumber,
                      updated_at_utc = @UpdatedAtUtc,
                      updated_by = @UpdatedBy
                    WHERE id = @Id AND tenant_id = @TenantId
                    RETURNING *;
                    """, new
                {
                    it.Id,
                    TenantId = Tenant.TenantId,
                    TargetSaleId = targetSaleId,
                    LineNumber = line,
                    UpdatedAtUtc = now,
                    UpdatedBy = (Guid?)null
                }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            // The payload is the returned row, so it carries the new sale_id and line_number
            // rather than the stale values in it.
            await Outbox.EnqueueAsync(TableName, it.Id, "update", OutboxJson.Serialize(moved), ct).ConfigureAwait(false);
            line++;
        }
    }

    /// <summary>
    /// A caller-supplied Id or CreatedAtUtc is kept; TenantId and UpdatedAtUtc are always
    /// overwritten. Example: an item with an empty Id and default CreatedAtUtc gets a new Guid, and
    /// both timestamps are set to the same clock value.
    /// </summary>
    private void FillAuditOnInsert(SaleItem entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}

/// <summary>Payment — ödeme kayıtları.</summary>
internal sealed class PaymentRepository : DapperRepositoryBase<Payment>, IPaymentRepository
{
    /// <summary>
    /// Read only by FillAuditOnInsert; the queries use the inherited Tenant property.
    /// </summary>
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public PaymentRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "payments";

    /// <summary>
    /// Payments come back in the order they were received, excluding soft-deleted rows.
    /// </summary>
    public async Task<IReadOnlyList<Payment>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        var sql = """
            SELECT * FROM payments
            WHERE sale_id = @SaleId AND tenant_id = @TenantId AND is_deleted = false
            ORDER BY received_at_utc;
            """;
        var rows = await Dapper.SqlMapper.QueryAsync<Payment>(
            Uow.Connection, new Dapper.CommandDefinition(sql, new { SaleId = saleId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(Payment entity, CancellationToken ct = default)
    {
        // Fills Id, TenantId, CreatedAtUtc, ReceivedAtUtc and UpdatedAtUtc before the INSERT and
        // the outbox payload read them.
        FillAuditOnInsert(entity);
        var sql = """
            INSERT INTO payments
              (id, tenant_id, sale_id, cash_session_id, method, payment_method_id, gift_card_id, amount, currency,
               auth_code, terminal_ref, card_masked, received_at_utc,
               foreign_currency, foreign_amount, exchange_rate, foreign_equivalent,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @SaleId, @CashSessionId, @Method, @PaymentMethodId, @GiftCardId, @Amount, @Currency,
               @AuthCode, @TerminalRef, @CardMasked, @ReceivedAtUtc,
               @ForeignCurrency, @ForeignAmount, @ExchangeRate, @ForeignEquivalent,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        // Dapper parameters added explicitly take precedence over same-named template properties,
        // so the method column receives the text from Method.ToString rather than the value read
        // from the entity.
        var p = new Dapper.DynamicParameters(entity);
        p.Add("Method", entity.Method.ToString(), System.Data.DbType.String);
        await Dapper.SqlMapper.ExecuteAsync(
            Uow.Connection, new Dapper.CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// gift_card_id, tenant_id, created columns and is_deleted are not in the SET list, so this
    /// method leaves them as inserted.
    /// </summary>
    public override async Task UpdateAsync(Payment entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        var sql = """
            UPDATE payments SET
              sale_id = @SaleId,
              cash_session_id = @CashSessionId,
              method = @Method,
              payment_method_id = @PaymentMethodId,
              amount = @Amount,
              currency = @Currency,
              auth_code = @AuthCode,
              terminal_ref = @TerminalRef,
              card_masked = @CardMasked,
              received_at_utc = @ReceivedAtUtc,
              foreign_currency = @ForeignCurrency,
              foreign_amount = @ForeignAmount,
              exchange_rate = @ExchangeRate,
              foreign_equivalent = @ForeignEquivalent,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        var p = new Dapper.DynamicParameters(entity);
        // Same text binding as in InsertAsync, so stored method values stay consistent between
        // insert and update.
        p.Add("Method", entity.Method.ToString(), System.Data.DbType.String);
        // Restricts the WHERE match to the current tenant; if no row matches, nothing is updated
        // and no error is raised.
        p.Add("TenantId", Tenant.TenantId);
        await Dapper.SqlMapper.ExecuteAsync(
            Uow.Connection, new Dapper.CommandDefinition(sql, p, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same rules as the sale-item version, plus ReceivedAtUtc defaults to the insert time, so
    /// ListBySaleAsync always has a value to order by.
    /// </summary>
    private void FillAuditOnInsert(Payment entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.ReceivedAtUtc == default) entity.ReceivedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
