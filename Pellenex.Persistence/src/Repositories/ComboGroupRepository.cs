/*
 * Reads and writes combo group rows in combo_groups for the current tenant, and both reads leave
 * out soft-deleted rows. Every command runs on the unit of work's connection and transaction, so
 * reads see writes made earlier in the same unit. Each insert and update writes the row first and
 * then enqueues an outbox record with the serialized entity, keyed by table name and entity Id.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Combo grubu deposu. <see cref="ComboGroup"/>.</summary>
internal sealed class ComboGroupRepository : ModifierRepositoryBase<ComboGroup>, IComboGroupRepository
{
    public ComboGroupRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant, clock) { }

    /// <summary>
    /// Also used as the outbox table label, so it must match the table named in the SQL below.
    /// </summary>
    protected override string TableName => "combo_groups";

    /// <summary>
    /// Orders by product, then sort_order, then name, so groups of one product come out together
    /// and ties in sort_order fall back to alphabetical order.
    /// </summary>
    public override async Task<IReadOnlyList<ComboGroup>> ListAsync(CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<ComboGroup>(new CommandDefinition(
            "SELECT * FROM combo_groups WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY product_id, sort_order, name;", new { TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    /// <summary>Verilen ürün ID'lerine ait combo grupları.</summary>
    public async Task<IReadOnlyList<ComboGroup>> ListByProductIdsAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
    {
        // An empty ID set returns an empty array without a database round trip.
        if (productIds.Count == 0) return Array.Empty<ComboGroup>();
        // The IDs are sent as one array so ANY(@Ids) matches every product in a single query; the
        // tenant comes from the context, not from the caller.
        return (await Uow.Connection.QueryAsync<ComboGroup>(new CommandDefinition(
            "SELECT * FROM combo_groups WHERE product_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false ORDER BY product_id, sort_order, name;", new { Ids = productIds.ToArray(), TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    public override async Task InsertAsync(ComboGroup entity, CancellationToken ct = default)
    {
        // Must run before the INSERT, which binds Id, TenantId and the audit columns straight from
        // the entity.
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO combo_groups
  (id, tenant_id, product_id, name, min_select, max_select, sort_order, is_active,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @ProductId, @Name, @MinSelect, @MaxSelect, @SortOrder, @IsActive,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);", entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ComboGroup entity, CancellationToken ct = default)
    {
        // The stamp is set on the entity itself, so the outbox payload carries the new
        // UpdatedAtUtc. product_id and row_version are not in the SET list and stay unchanged. The
        // tenant filter uses the context, and the outbox record is enqueued whether or not a row
        // matched.
        entity.UpdatedAtUtc = Clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE combo_groups SET
  name = @Name, min_select = @MinSelect, max_select = @MaxSelect, sort_order = @SortOrder, is_active = @IsActive,
  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;", new { entity.Id, entity.Name, entity.MinSelect, entity.MaxSelect, entity.SortOrder, entity.IsActive, entity.UpdatedAtUtc, entity.UpdatedBy, TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
