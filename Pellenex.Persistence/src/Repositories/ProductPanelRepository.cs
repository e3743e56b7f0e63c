/*
 * Stores product panels with Dapper on the unit of work's connection and transaction, enqueuing an
 * outbox entry after each insert or update. It also works on the products table to count products
 * by panel and to detach them from a panel. Inserts first get their id, tenant and timestamps from
 * FillAuditOnInsert, while updates only restamp the modification time. Listing is limited to the
 * current tenant's non-deleted panels in display order.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class ProductPanelRepository : DapperRepositoryBase<ProductPanel>, IProductPanelRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public ProductPanelRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "product_panels";

    /// <summary>
    /// Panels sort by sort_order, with name breaking ties between equal orders.
    /// </summary>
    public override async Task<IReadOnlyList<ProductPanel>> ListAsync(CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<ProductPanel>(
            new CommandDefinition(
                "SELECT * FROM product_panels WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY sort_order, name;",
                new { TenantId = _tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    public override async Task InsertAsync(ProductPanel entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(@"
INSERT INTO product_panels (id, tenant_id, name, sort_order, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES (@Id, @TenantId, @Name, @SortOrder, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);",
                entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ProductPanel entity, CancellationToken ct = default)
    {
        // TenantId is not reset from the context here, so the WHERE clause matches only if the
        // entity already carries the row's tenant.
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "UPDATE product_panels SET name = @Name, sort_order = @SortOrder, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy WHERE id = @Id AND tenant_id = @TenantId;",
                entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public async Task<int> CountProductsByPanelAsync(Guid panelId, CancellationToken ct = default)
        => await Uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(
                "SELECT count(*)::int FROM products WHERE panel_id = @PanelId AND is_deleted = false;",
                new { PanelId = panelId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);


    public async Task ClearPanelAssignmentsAsync(Guid panelId, CancellationToken ct = default)
        => await Uow.Connection.ExecuteAsync(
            new CommandDefinition(
                "UPDATE products SET panel_id = NULL WHERE panel_id = @PanelId AND tenant_id = @TenantId;",
                new { PanelId = panelId, TenantId = _tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    /// <summary>
    /// Keeps a caller-set Id and CreatedAtUtc but always replaces the tenant and UpdatedAtUtc. A
    /// new panel inserted at clock time T gets a fresh Guid and T for both timestamps.
    /// </summary>
    private void FillAuditOnInsert(ProductPanel entity)
    {
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }
        entity.UpdatedAtUtc = now;
    }
}
