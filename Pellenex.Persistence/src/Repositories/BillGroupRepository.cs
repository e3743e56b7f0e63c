/*
 * Reads and writes bill groups, their items and payment allocations for a sale through Dapper,
 * running every command on the connection and transaction taken from the unit of work. Each write
 * takes its tenant id from the tenant context and its timestamps from the clock, and inserts first
 * fill defaults in FillAuditOnInsert. Inserts and updates copy the row_version returned by the
 * database back onto the entity. Group writes then hand a JSON snapshot to the outbox as an
 * "insert", "update" or "delete" operation. Soft deletes only set is_deleted, so rows stay in
 * their tables and the list queries skip them.
 */
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Paylanmis faturalara is yazan repository. <c>IUnitOfWork</c> + <c>IOutboxEnqueuer</c>
/// kullanir, connection/transaction'i <c>IUnitOfWork</c>'ten alir. Tum SELECT/UPDATE/DELETE
/// tenant_id filtresiyle yapilir; audit ve tenant INSERT'te doldurulur.
///
/// Outbox: yalnizca <c>BillGroup</c> agregasi gonderilir; <c>BillGroupItem</c> /
/// <c>PaymentAllocation</c> icin outbox kaydi yazilmaz.
/// </summary>
internal sealed class BillGroupRepository : IBillGroupRepository
{
    /// <summary>
    /// Aggregate type sent with every group outbox event; it matches the bill_groups table name.
    /// </summary>
    private const string AggregateType = "bill_groups";

    /// <summary>
    /// Supplies both connection and transaction; none of these methods commit, so the unit of
    /// work's owner decides when the writes become durable.
    /// </summary>
    private readonly IUnitOfWork uow;
    private readonly IOutboxEnqueuer outbox;
    /// <summary>
    /// Read on every call: bound into each WHERE filter and written onto entities before insert or
    /// update.
    /// </summary>
    private readonly ITenantContext tenant;
    /// <summary>
    /// Sole source of the created and updated stamps written here.
    /// </summary>
    private readonly IClock clock;

    public BillGroupRepository(
        IUnitOfWork uow,
        IOutboxEnqueuer outbox,
        ITenantContext tenant,
        IClock clock)
    {
        this.uow = uow;
        this.outbox = outbox;
        this.tenant = tenant;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<BillGroup>> ListGroupsBySaleAsync(
        Guid saleId, bool forUpdate, CancellationToken ct = default)
    {
        // When forUpdate is true the text ends "ORDER BY sort_order, id\nFOR UPDATE;", so
        // PostgreSQL locks the returned rows until the transaction ends; id breaks ties when
        // sort_order repeats, keeping the order stable.
        var sql = """
                  SELECT * FROM bill_groups
                  WHERE sale_id = @SaleId AND tenant_id = @TenantId AND is_deleted = false
                  ORDER BY sort_order, id
                  """ + (forUpdate ? "\nFOR UPDATE;" : ";");

        var cmd = new CommandDefinition(sql,
            new { SaleId = saleId, TenantId = tenant.TenantId },
            uow.Transaction, cancellationToken: ct);

        // An empty result gives an empty list, not null.
        return (await uow.Connection.QueryAsync<BillGroup>(cmd).ConfigureAwait(false)).AsList();
    }

    public async Task<IReadOnlyList<BillGroupItem>> ListItemsBySaleAsync(
        Guid saleId, CancellationToken ct = default)
    {
        // Items are reached only through their group's sale_id, so an item of a soft-deleted group
        // is left out even if its own row is not deleted.
        var sql = """
                  SELECT i.* FROM bill_group_items i
                  JOIN bill_groups g ON g.id = i.bill_group_id
                  WHERE g.sale_id = @SaleId AND g.tenant_id = @TenantId AND g.is_deleted = false AND i.is_deleted = false
                  ORDER BY g.sort_order, i.sale_item_id;
                  """;
        var cmd = new CommandDefinition(sql,
            new { SaleId = saleId, TenantId = tenant.TenantId },
            uow.Transaction, cancellationToken: ct);

        return (await uow.Connection.QueryAsync<BillGroupItem>(cmd).ConfigureAwait(false)).AsList();
    }

    public async Task<IReadOnlyList<PaymentAllocation>> ListPaymentAllocationsBySaleAsync(
        Guid saleId, CancellationToken ct = default)
    {
        // Allocations are matched through the payment's sale, not the bill group, and come back
        // oldest first with id as tie-break.
        var sql = """
                  SELECT a.* FROM payment_allocations a
                  JOIN payments p ON p.id = a.payment_id
                  WHERE p.sale_id = @SaleId AND a.tenant_id = @TenantId AND a.is_deleted = false AND p.is_deleted = false
                  ORDER BY a.created_at_utc, a.id;
                  """;
        var cmd = new CommandDefinition(sql,
            new { SaleId = saleId, TenantId = tenant.TenantId },
            uow.Transaction, cancellationToken: ct);

        return (await uow.Connection.QueryAsync<PaymentAllocation>(cmd).ConfigureAwait(false)).AsList();
    }

    public async Task InsertGroupAsync(BillGroup group, CancellationToken ct = default)
    {
        // Must run before the SQL, because Dapper reads Id, TenantId and the audit fields straight
        // from the entity's properties.
        FillAuditOnInsert(group);

        var sql = """
                  INSERT INTO bill_groups
                    (id, tenant_id, sale_id, label, seat_no, sort_order, status, paid_at_utc,
                     created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
                  VALUES
                    (@Id, @TenantId, @SaleId, @Label, @SeatNo, @SortOrder, @Status, @PaidAtUtc,
                     @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion)
                  RETURNING row_version;
                  """;

        var cmd = new CommandDefinition(sql, group, uow.Transaction, cancellationToken: ct);
        // QuerySingleAsync throws unless exactly one row comes back; the database's row_version
        // replaces the 0 set by FillAuditOnInsert.
        group.RowVersion = await uow.Connection.QuerySingleAsync<long>(cmd).ConfigureAwait(false);
        // Enqueued after RowVersion is stored, so the snapshot carries the version the database
        // returned.
        await outbox.EnqueueAsync(AggregateType, group.Id, "insert", OutboxJson.Serialize(group), ct).ConfigureAwait(false);
    }

    public async Task UpdateGroupAsync(BillGroup group, CancellationToken ct = default)
    {
        // Only these fields are changed here; UpdatedBy is written as the caller left it, and
        // sort_order and sale_id are not in the SET list.
        group.UpdatedAtUtc = clock.UtcNow;
        // Overwriting TenantId means the WHERE clause can only match a row of the current tenant,
        // whatever value the caller set.
        group.TenantId = tenant.TenantId;

        var sql = """
                  UPDATE bill_groups SET
                    label = @Label,
                    seat_no = @SeatNo,
                    status = @Status,
                    paid_at_utc = @PaidAtUtc,
                    updated_at_utc = @UpdatedAtUtc,
                    updated_by = @UpdatedBy
                  WHERE id = @Id AND tenant_id = @TenantId
                  RETURNING row_version;
                  """;

        var cmd = new CommandDefinition(sql, group, uow.Transaction, cancellationToken: ct);
        // If no row matches id and tenant, QuerySingleAsync throws and no outbox event is written.
        group.RowVersion = await uow.Connection.QuerySingleAsync<long>(cmd).ConfigureAwait(false);
        await outbox.EnqueueAsync(AggregateType, group.Id, "update", OutboxJson.Serialize(group), ct).ConfigureAwait(false);
    }

    public async Task SoftDeleteGroupsAsync(IReadOnlyCollection<Guid> groupIds, Guid? actorUserId, CancellationToken ct = default)
    {
        // An empty id set returns before any database or outbox call.
        if (groupIds.Count == 0)
        {
            return;
        }

        // One parameter object serves both commands, so children and groups get the same timestamp
        // and actor.
        var param = new { Ids = groupIds.ToArray(), TenantId = tenant.TenantId, Now = clock.UtcNow, Actor = actorUserId };

        // baglı odeme dagitimlari + grup kalemleri da pasiflestir
        var childSql = """
                       UPDATE payment_allocations SET is_deleted = true, updated_at_utc = @Now, updated_by = @Actor
                       WHERE bill_group_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false;
                       UPDATE bill_group_items SET is_deleted = true, updated_at_utc = @Now, updated_by = @Actor
                       WHERE bill_group_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false;
                       """;
        // Both child UPDATE statements travel in a single command, and they run before the groups
        // are marked.
        await uow.Connection.ExecuteAsync(new CommandDefinition(childSql, param, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        var sql = """
                  UPDATE bill_groups SET is_deleted = true, updated_at_utc = @Now, updated_by = @Actor
                  WHERE id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false
                  RETURNING *;
                  """;
        // RETURNING * yields only rows this call changed; with ids {A, B} where B was already
        // deleted, only A comes back, so one "delete" event is enqueued.
        var deleted = await uow.Connection.QueryAsync<BillGroup>(new CommandDefinition(sql, param, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        foreach (var g in deleted)
        {
            await outbox.EnqueueAsync(AggregateType, g.Id, "delete", OutboxJson.Serialize(g), ct).ConfigureAwait(false);
        }
    }

    public async Task InsertItemAsync(BillGroupItem item, CancellationToken ct = default)
    {
        FillAuditOnInsert(item);

        var sql = """
                  INSERT INTO bill_group_items
                    (id, tenant_id, bill_group_id, sale_item_id, share_numerator, share_denominator,
                     allocated_quantity, allocated_net, allocated_discount, allocated_tax, allocated_gross,
                     created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
                  VALUES
                    (@Id, @TenantId, @BillGroupId, @SaleItemId, @ShareNumerator, @ShareDenominator,
                     @AllocatedQuantity, @AllocatedNet, @AllocatedDiscount, @AllocatedTax, @AllocatedGross,
                     @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion)
                  RETURNING row_version;
                  """;

        var cmd = new CommandDefinition(sql, item, uow.Transaction, cancellationToken: ct);
        // Items are written without an outbox event; only the returned row_version is copied back.
        item.RowVersion = await uow.Connection.QuerySingleAsync<long>(cmd).ConfigureAwait(false);
    }

    public async Task SoftDeleteItemsAsync(IReadOnlyCollection<Guid> itemIds, Guid? actorUserId, CancellationToken ct = default)
    {
        if (itemIds.Count == 0)
        {
            return;
        }

        var sql = """
                  UPDATE bill_group_items SET is_deleted = true, updated_at_utc = @Now, updated_by = @Actor
                  WHERE id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false;
                  """;
        // Rows already deleted are skipped by the is_deleted filter, so repeating a call changes
        // nothing.
        var param = new { Ids = itemIds.ToArray(), TenantId = tenant.TenantId, Now = clock.UtcNow, Actor = actorUserId };
        await uow.Connection.ExecuteAsync(new CommandDefinition(sql, param, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task InsertPaymentAllocationAsync(PaymentAllocation allocation, CancellationToken ct = default)
    {
        FillAuditOnInsert(allocation);

        var sql = """
                  INSERT INTO payment_allocations
                    (id, tenant_id, payment_id, bill_group_id, amount,
                     created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
                  VALUES
                    (@Id, @TenantId, @PaymentId, @BillGroupId, @Amount,
                     @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion)
                  RETURNING row_version;
                  """;

        var cmd = new CommandDefinition(sql, allocation, uow.Transaction, cancellationToken: ct);
        allocation.RowVersion = await uow.Connection.QuerySingleAsync<long>(cmd).ConfigureAwait(false);
    }

    public async Task SoftDeletePaymentAllocationsAsync(IReadOnlyCollection<Guid> allocationIds, Guid? actorUserId, CancellationToken ct = default)
    {
        if (allocationIds.Count == 0)
        {
            return;
        }

        var sql = """
                  UPDATE payment_allocations SET is_deleted = true, updated_at_utc = @Now, updated_by = @Actor
                  WHERE id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false;
                  """;
        // Ids not found or owned by another tenant simply match no row; no error is raised.
        var param = new { Ids = allocationIds.ToArray(), TenantId = tenant.TenantId, Now = clock.UtcNow, Actor = actorUserId };
        await uow.Connection.ExecuteAsync(new CommandDefinition(sql, param, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a caller-supplied Id and CreatedAtUtc, but always overwrites TenantId, UpdatedAtUtc,
    /// IsDeleted and RowVersion. Example: an entity with Id empty and CreatedAtUtc default gets a
    /// new Guid, and both timestamps equal the same clock reading. CreatedBy and UpdatedBy are left
    /// as the caller set them.
    /// </summary>
    private void FillAuditOnInsert(EntityBase entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }
        entity.TenantId = tenant.TenantId;

        var now = clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }
        entity.UpdatedAtUtc = now;
        entity.IsDeleted = false;
        // Placeholder only; each insert replaces it with the value returned by RETURNING
        // row_version.
        entity.RowVersion = 0;
    }
}
