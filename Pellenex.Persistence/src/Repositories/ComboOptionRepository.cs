/*
 * Reads and writes combo option rows in combo_options for the current tenant, and both reads leave
 * out soft-deleted rows. An option belongs to a group through group_id and points at a content
 * product through product_id. Every write runs on the unit of work's connection and transaction,
 * then enqueues an outbox record with the serialized entity under the table name.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Combo seçeneği deposu. <see cref="ComboOption"/> (ProductId = içerik ürünü).</summary>
internal sealed class ComboOptionRepository : ModifierRepositoryBase<ComboOption>, IComboOptionRepository
{
    public ComboOptionRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant, clock) { }

    protected override string TableName => "combo_options";

    /// <summary>
    /// Options are ordered by group, then sort_order, so each group's options come out together.
    /// </summary>
    public override async Task<IReadOnlyList<ComboOption>> ListAsync(CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<ComboOption>(new CommandDefinition(
            "SELECT * FROM combo_options WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY group_id, sort_order;", new { TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    /// <summary>Verilen grup ID'lerine ait seçenekler.</summary>
    public async Task<IReadOnlyList<ComboOption>> ListByGroupIdsAsync(IReadOnlyCollection<Guid> groupIds, CancellationToken ct = default)
    {
        // Returns an empty array without a query when no group IDs are given; otherwise the IDs go
        // as one array for ANY(@Ids).
        if (groupIds.Count == 0) return Array.Empty<ComboOption>();
        return (await Uow.Connection.QueryAsync<ComboOption>(new CommandDefinition(
            "SELECT * FROM combo_options WHERE group_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false ORDER BY group_id, sort_order;", new { Ids = groupIds.ToArray(), TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    public override async Task InsertAsync(ComboOption entity, CancellationToken ct = default)
    {
        // Fills Id, TenantId and audit fields before the entity itself is bound as the INSERT
        // parameters.
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO combo_options
  (id, tenant_id, group_id, product_id, extra_price, is_default, sort_order, is_active,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @GroupId, @ProductId, @ExtraPrice, @IsDefault, @SortOrder, @IsActive,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);", entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ComboOption entity, CancellationToken ct = default)
    {
        // Here the entity is the parameter object, so @TenantId binds entity.TenantId rather than
        // the tenant context used by the group update. product_id may change but group_id is not
        // in the SET list, so an option cannot be moved to another group through this method.
        entity.UpdatedAtUtc = Clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE combo_options SET
  product_id = @ProductId, extra_price = @ExtraPrice, is_default = @IsDefault, sort_order = @SortOrder, is_active = @IsActive,
  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;", entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
