/*
 * Stores stock count headers for the current tenant on top of DapperRepositoryBase, which supplies
 * Uow and Outbox. Inserts and updates write the row and then enqueue a serialized copy of the
 * entity to the outbox, tagged with the table name and "insert" or "update". If the SQL command
 * throws, the outbox call is never reached. Status is written as its enum name and is read back by
 * comparing against that text. GetForUpdateAsync locks the row for the rest of the unit of work's
 * transaction.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Inventory;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// <see cref="IStockCountRepository"/> uygulaması: sorgular <c>tenant_id</c> ile süzülür, <c>status</c> metin olarak
/// (<c>.ToString()</c>) yazılır; insert ve update, paylaşılan <see cref="DapperRepositoryBase{T}.Outbox"/> ile outbox'a eklenir.
/// Güncellemede RowVersion denetimi yoktur; <c>UpdatedAtUtc</c> saatten alınır.
/// </summary>
internal sealed class StockCountRepository : DapperRepositoryBase<StockCount>, IStockCountRepository
{
    /// <summary>
    /// The same tenant context handed to the base class, kept here to read TenantId directly in the
    /// SQL parameters.
    /// </summary>
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public StockCountRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "stock_counts";

    // FOR UPDATE: satır, paylaşılan UoW işlemi commit/rollback olana kadar kilitli kalır.
    public async Task<StockCount?> GetForUpdateAsync(Guid id, CancellationToken ct = default) => await Uow.Connection.QuerySingleOrDefaultAsync<StockCount>(new CommandDefinition(
        "SELECT * FROM stock_counts WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false FOR UPDATE;",
        new { Id = id, TenantId = _tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Returns the branch's count whose status text is 'Open', or null if there is none. It matches
    /// the status only because inserts and updates write Status with ToString().
    /// </summary>
    public async Task<StockCount?> GetOpenByBranchAsync(Guid branchId, CancellationToken ct = default) => await Uow.Connection.QuerySingleOrDefaultAsync<StockCount>(new CommandDefinition(
        "SELECT * FROM stock_counts WHERE tenant_id=@TenantId AND branch_id=@BranchId AND status='Open' AND is_deleted=false LIMIT 1;",
        new { TenantId = _tenant.TenantId, BranchId = branchId }, transaction: Uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// The limit is capped at 100: asking for 500 still yields at most 100 rows, while smaller
    /// values pass through unchanged. Rows come back newest StartedAtUtc first.
    /// </summary>
    public async Task<IReadOnlyList<StockCount>> ListRecentByBranchAsync(Guid branchId, int limit = 100, CancellationToken ct = default)
    {
        var rows = await Uow.Connection.QueryAsync<StockCount>(new CommandDefinition(
            "SELECT * FROM stock_counts WHERE tenant_id=@TenantId AND branch_id=@BranchId AND is_deleted=false ORDER BY started_at_utc DESC LIMIT @Limit;",
            new { TenantId = _tenant.TenantId, BranchId = branchId, Limit = Math.Min(limit, 100) }, transaction: Uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }

    public override async Task InsertAsync(StockCount entity, CancellationToken ct = default)
    {
        // Audit fields must be filled before DynamicParameters reads the entity, so the bound Id,
        // TenantId and timestamps are the filled values.
        FillAuditOnInsert(entity);
        var p = new DynamicParameters(entity);
        // Rebinds Status as text by the same name, so the enum's name is stored instead of its
        // numeric value.
        p.Add("Status", entity.Status.ToString(), System.Data.DbType.String);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            "INSERT INTO stock_counts\r\n(id,tenant_id,branch_id,warehouse_id,code,name,status,started_at_utc,completed_at_utc,note,created_at_utc,created_by,updated_at_utc,updated_by,is_deleted)\r\nVALUES (@Id,@TenantId,@BranchId,@WarehouseId,@Code,@Name,@Status,@StartedAtUtc,@CompletedAtUtc,@Note,@CreatedAtUtc,@CreatedBy,@UpdatedAtUtc,@UpdatedBy,@IsDeleted);",
            p, transaction: Uow.Transaction, cancellationToken: ct));
        // The serialized entity already carries the generated Id and audit timestamps set above.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct);
    }

    public override async Task UpdateAsync(StockCount entity, CancellationToken ct = default)
    {
        // Only the timestamp comes from the clock here. UpdatedBy must already be set by the
        // caller.
        entity.UpdatedAtUtc = _clock.UtcNow;
        var p = new DynamicParameters(entity);
        p.Add("Status", entity.Status.ToString(), System.Data.DbType.String);
        // Only name, status, completion time, note and the update fields change. Branch,
        // warehouse, code and start time stay as first inserted, and the row is matched by both id
        // and tenant.
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            "UPDATE stock_counts SET name=@Name,status=@Status,completed_at_utc=@CompletedAtUtc,note=@Note,updated_at_utc=@UpdatedAtUtc,updated_by=@UpdatedBy WHERE id=@Id AND tenant_id=@TenantId;",
            p, transaction: Uow.Transaction, cancellationToken: ct));
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct);
    }

    /// <summary>
    /// Unlike StockCostAudit.Fill, this method leaves IsDeleted and RowVersion untouched.
    /// SpecifyKind only relabels the value and does not convert it: a StartedAtUtc of 10:00 with
    /// Kind Local stays 10:00 and becomes Kind Utc.
    /// </summary>
    private void FillAuditOnInsert(StockCount entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.StartedAtUtc = DateTime.SpecifyKind(entity.StartedAtUtc, DateTimeKind.Utc);
        entity.UpdatedAtUtc = now;
    }
}
