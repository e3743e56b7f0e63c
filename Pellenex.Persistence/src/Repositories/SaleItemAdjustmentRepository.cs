/*
 * Persists the current tenant's sale item adjustments and reads them back, either one by request
 * id or all for a sale as display rows. Writes go through Dapper on the unit of work's connection
 * and transaction, and each is followed by an outbox entry holding the serialized entity.
 * Parameters builds the command parameters for both writes, and Fill stamps id, tenant and
 * timestamps before an insert.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class SaleItemAdjustmentRepository : DapperRepositoryBase<SaleItemAdjustment>, ISaleItemAdjustmentRepository
{
    private readonly IClock _clock;
    public SaleItemAdjustmentRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) => _clock = clock;
    protected override string TableName => "sale_item_adjustments";

    /// <summary>
    /// Returns the non-deleted adjustment recorded under a request id, or null; LIMIT 1 prevents an
    /// exception if more than one exists.
    /// </summary>
    public async Task<SaleItemAdjustment?> FindByRequestIdAsync(Guid requestId, CancellationToken ct = default)
        => await Uow.Connection.QuerySingleOrDefaultAsync<SaleItemAdjustment>(new CommandDefinition(
            @"SELECT * FROM sale_item_adjustments WHERE tenant_id=@TenantId AND request_id=@RequestId AND is_deleted=false LIMIT 1;",
            new { TenantId = Tenant.TenantId, RequestId = requestId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    /// <summary>
    /// The inner join to sale_items drops adjustments whose sale item row is absent, while the left
    /// joins keep rows with no reason, actor or approver. ReasonName falls back to reason_code,
    /// ActorName to an empty string, and ApprovedByName stays null when there is no approver; rows
    /// with equal creation times are ordered by id.
    /// </summary>
    public async Task<IReadOnlyList<SaleItemAdjustmentView>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<SaleItemAdjustmentView>(new CommandDefinition(@"
SELECT a.kind AS Kind, si.product_name_snapshot AS ProductName, a.quantity AS Quantity, a.amount AS Amount,
       a.reason_code AS ReasonCode, COALESCE(ar.name, a.reason_code) AS ReasonName,
       a.reason_text AS ReasonText, a.kitchen_stage AS KitchenStage, a.stock_disposition AS StockDisposition,
       COALESCE(actor.full_name, '') AS ActorName, approved.full_name AS ApprovedByName,
       a.created_at_utc AS CreatedAtUtc
FROM sale_item_adjustments a
JOIN sale_items si ON si.id = a.sale_item_id
LEFT JOIN adjustment_reasons ar ON ar.id = a.reason_id
LEFT JOIN users actor ON actor.id = a.actor_user_id
LEFT JOIN users approved ON approved.id = a.approved_by
WHERE a.tenant_id=@TenantId AND a.sale_id=@SaleId AND a.is_deleted=false
ORDER BY a.created_at_utc, a.id;", new { TenantId = Tenant.TenantId, SaleId = saleId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    public override async Task InsertAsync(SaleItemAdjustment entity, CancellationToken ct = default)
    {
        Fill(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO sale_item_adjustments
 (id,tenant_id,branch_id,sale_id,sale_item_id,kitchen_ticket_item_id,kind,quantity,amount,reason_id,
  reason_code,reason_text,kitchen_stage,stock_disposition,actor_user_id,approved_by,approval_id,request_id,
  created_at_utc,created_by,updated_at_utc,updated_by,is_deleted)
VALUES (@Id,@TenantId,@BranchId,@SaleId,@SaleItemId,@KitchenTicketItemId,@Kind,@Quantity,@Amount,@ReasonId,
        @ReasonCode,@ReasonText,@KitchenStage,@StockDisposition,@ActorUserId,@ApprovedBy,@ApprovalId,@RequestId,
        @CreatedAtUtc,@CreatedBy,@UpdatedAtUtc,@UpdatedBy,@IsDeleted);", Parameters(entity), Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only reason_text and the audit columns change; quantities, amounts and links stay as
    /// inserted, and soft-deleted rows are skipped.
    /// </summary>
    public override async Task UpdateAsync(SaleItemAdjustment entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE sale_item_adjustments SET reason_text=@ReasonText,updated_at_utc=@UpdatedAtUtc,updated_by=@UpdatedBy
WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false;", Parameters(entity), Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts from the entity's properties, then adds Kind, KitchenStage and StockDisposition
    /// declared as DbType.String.
    /// </summary>
    private DynamicParameters Parameters(SaleItemAdjustment e)
    {
        var p = new DynamicParameters(e);
        p.Add("Kind", e.Kind, System.Data.DbType.String);
        p.Add("KitchenStage", e.KitchenStage, System.Data.DbType.String);
        p.Add("StockDisposition", e.StockDisposition, System.Data.DbType.String);
        return p;
    }

    /// <summary>
    /// Same stamping as the other repositories: a missing Id and CreatedAtUtc are filled, TenantId
    /// is always forced to the current tenant, and UpdatedAtUtc is set to now.
    /// </summary>
    private void Fill(SaleItemAdjustment e)
    {
        if (e.Id == Guid.Empty) e.Id = Guid.NewGuid();
        e.TenantId = Tenant.TenantId;
        e.CreatedAtUtc = e.CreatedAtUtc == default ? _clock.UtcNow : e.CreatedAtUtc;
        e.UpdatedAtUtc = _clock.UtcNow;
    }
}
