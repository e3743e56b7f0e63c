/*
 * Writes refund headers to refunds through Dapper, on the unit of work's connection and
 * transaction. Each write stamps audit fields, runs the SQL, then enqueues a serialized copy to
 * the outbox tagged "insert" or "update". Updates match on both the id and the current tenant.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class RefundRepository : DapperRepositoryBase<Refund>, IRefundRepository
{
    /// <summary>
    /// Supplies the tenant id that inserts stamp and that updates are scoped to.
    /// </summary>
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public RefundRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) { _tenant = tenant; _clock = clock; }

    protected override string TableName => "refunds";

    /// <summary>
    /// Audit fields are filled before the SQL, so both the bound parameters and the outbox copy
    /// carry the generated id and timestamps.
    /// </summary>
    public override async Task InsertAsync(Refund entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        const string sql = """
            INSERT INTO refunds
              (id, tenant_id, original_sale_id, number, issued_at_utc,
               cashier_id, cash_session_id, currency,
               sub_total, tax_total, grand_total, reason, refund_method,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @OriginalSaleId, @Number, @IssuedAtUtc,
               @CashierId, @CashSessionId, @Currency,
               @SubTotal, @TaxTotal, @GrandTotal, @Reason, @RefundMethod,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(Refund entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE refunds SET
              original_sale_id = @OriginalSaleId,
              number = @Number,
              issued_at_utc = @IssuedAtUtc,
              cashier_id = @CashierId,
              cash_session_id = @CashSessionId,
              currency = @Currency,
              sub_total = @SubTotal,
              tax_total = @TaxTotal,
              grand_total = @GrandTotal,
              reason = @Reason,
              refund_method = @RefundMethod,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CurrentTenantId;
            """;
        // CurrentTenantId comes from the context rather than the entity, so the WHERE clause
        // matches only rows of the caller's tenant.
        var parameters = new DynamicParameters(entity);
        parameters.Add("CurrentTenantId", _tenant.TenantId);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, parameters, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Runs only after the UPDATE returns without throwing.
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// IssuedAtUtc and CreatedAtUtc are set to now only while still default, so a caller can supply
    /// an earlier issue time. UpdatedAtUtc always takes that same now, so on a fresh refund all
    /// three are equal.
    /// </summary>
    private void FillAuditOnInsert(Refund entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.IssuedAtUtc == default) entity.IssuedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
