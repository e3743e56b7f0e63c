/*
 * Records tips paid against sales in sale_tips, scoped to the current tenant through the unit of
 * work's connection and transaction. Each insert is stamped from the clock and followed by an
 * outbox entry for the new row. Updates are refused, so a tip row is written once and not changed
 * here. FindWaiterForSaleAsync reads table_visits to find the waiter tied to a sale.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Pellenex.Persistence.Outbox;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Bahşişler — ekleme sonrası değiştirilmez.</summary>
internal sealed class SaleTipRepository : DapperRepositoryBase<SaleTip>, ISaleTipRepository
{
    private readonly IClock _clock;

    public SaleTipRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _clock = clock;
    }

    protected override string TableName => "sale_tips";

    /// <summary>
    /// Returns the sale's live tips, oldest first. The id breaks ties between tips with the same
    /// received time, so repeated calls list them in the same order.
    /// </summary>
    public async Task<IReadOnlyList<SaleTip>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT * FROM sale_tips
WHERE sale_id = @SaleId AND tenant_id = @TenantId AND is_deleted = false
ORDER BY received_at_utc, id;";
        var rows = await Uow.Connection.QueryAsync<SaleTip>(
            new CommandDefinition(sql, new { SaleId = saleId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Returns null when the sale has no live visit with a waiter set. Visits without a waiter are
    /// skipped, so an older visit that has a waiter can still be chosen.
    /// </summary>
    public Task<Guid?> FindWaiterForSaleAsync(Guid saleId, CancellationToken ct = default)
    {
        // Satışa bağlı en son açılan masa ziyaretinin sorumlu garsonu.
        const string sql = @"
SELECT v.waiter_user_id FROM table_visits v
WHERE v.sale_id = @SaleId AND v.tenant_id = @TenantId AND v.is_deleted = false AND v.waiter_user_id IS NOT NULL
ORDER BY v.opened_at_utc DESC
LIMIT 1;";
        return Uow.Connection.QuerySingleOrDefaultAsync<Guid?>(
            new CommandDefinition(sql, new { SaleId = saleId, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// CreatedAtUtc and ReceivedAtUtc default to the clock's current time only when left unset, so
    /// a caller can supply an earlier receipt time. The tenant is always overwritten with the
    /// current one. Unlike other fields, is_deleted is taken from the entity rather than fixed to
    /// false.
    /// </summary>
    public override async Task InsertAsync(SaleTip entity, CancellationToken ct = default)
    {
        if (entity.Id == Guid.Empty)
            entity.Id = Guid.NewGuid();
        entity.TenantId = Tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.ReceivedAtUtc == default) entity.ReceivedAtUtc = now;
        entity.UpdatedAtUtc = now;

        const string sql = @"
INSERT INTO sale_tips
  (id, tenant_id, branch_id, sale_id, cash_session_id, method, amount, recipient_user_id, collected_by_user_id,
   received_at_utc, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @SaleId, @CashSessionId, @Method, @Amount, @RecipientUserId, @CollectedByUserId,
   @ReceivedAtUtc, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);";
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Reached only if the insert did not throw. It passes the same unit of work and records
        // the table name, the new id and the insert operation.
        await OutboxRowEnqueue.EnqueueAsync(Uow, Outbox, "sale_tips", entity.Id, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Always throws, so any correction to a tip has to be made some other way than through this
    /// method.
    /// </summary>
    public override Task UpdateAsync(SaleTip entity, CancellationToken ct = default)
        => throw new NotSupportedException("Bahşiş kayıtları değiştirilemez.");
}
