/*
 * Reads and writes kitchen routing rules for the current tenant with Dapper, running every command
 * on the unit of work's connection and transaction. LoadSnapshotAsync gathers a branch's stations
 * and rules together with the requested products and the tenant's categories. The Find methods and
 * SoftDeleteRuleAsync pick rules by their product/category pair using null-safe matching. Each
 * write runs its SQL first and then enqueues an outbox entry under TableName.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Repository routing_rules + kitchen_stations (policy routing).
/// Mọi mutation tự enqueue outbox trong cùng transaction.
/// </summary>
internal sealed class KitchenRoutingRepository(
    IUnitOfWork uow,
    IOutboxEnqueuer outbox,
    ITenantContext tenant,
    IClock clock)
    : DapperRepositoryBase<KitchenRoutingRule>(uow, outbox, tenant), IKitchenRoutingRepository
{
    /// <summary>
    /// Also used as the table name on every outbox entry this repository enqueues.
    /// </summary>
    protected override string TableName => "routing_rules";

    /// <summary>
    /// Runs up to four queries one after another, each scoped to the current tenant. Stations and
    /// rules are limited to the branch, while products and categories are not. A requested product
    /// id with no live row is simply absent from the result.
    /// </summary>
    public async Task<KitchenRoutingSnapshot> LoadSnapshotAsync(
        Guid branchId, IReadOnlyList<Guid> productIds, CancellationToken ct = default)
    {
        const string stationSql = """
            SELECT * FROM kitchen_stations
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;
            """;
        var stations = await Uow.Connection.QueryAsync<KitchenStation>(
            new CommandDefinition(stationSql, new { TenantId = tenant.TenantId, BranchId = branchId }, Uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);

        const string ruleSql = """
            SELECT * FROM routing_rules
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;
            """;
        var rules = await Uow.Connection.QueryAsync<KitchenRoutingRule>(
            new CommandDefinition(ruleSql, new { TenantId = tenant.TenantId, BranchId = branchId }, Uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);

        // An empty id list skips the query and yields an empty array. Otherwise the ids are sent
        // as an array for ANY, so three ids return at most three products.
        IReadOnlyList<Product> products = productIds.Count == 0
            ? Array.Empty<Product>()
            : (await Uow.Connection.QueryAsync<Product>(
                new CommandDefinition(
                    "SELECT * FROM products WHERE tenant_id = @TenantId AND id = ANY(@ProductIds) AND is_deleted = false;",
                    new { TenantId = tenant.TenantId, ProductIds = productIds.ToArray() },
                    Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

        // Every live category of the tenant is included, whichever products were requested.
        const string catSql = """
            SELECT * FROM categories
            WHERE tenant_id = @TenantId AND is_deleted = false;
            """;
        var categories = await Uow.Connection.QueryAsync<Pellenex.Domain.Catalog.Category>(
            new CommandDefinition(catSql, new { TenantId = tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        return new KitchenRoutingSnapshot(
            stations.AsList(),
            rules.AsList(),
            products,
            categories.AsList());
    }

    /// <summary>
    /// Passing null for the category means only rules whose category_id is NULL match, so a rule
    /// keyed by both product and category is not found here.
    /// </summary>
    public Task<KitchenRoutingRule?> FindProductRuleAsync(Guid branchId, Guid productId, CancellationToken ct = default)
        => FindRuleAsync(branchId, productId, null, ct);

    /// <summary>
    /// Only rows with a NULL product_id and the given category_id match.
    /// </summary>
    public Task<KitchenRoutingRule?> FindCategoryRuleAsync(Guid branchId, Guid categoryId, CancellationToken ct = default)
        => FindRuleAsync(branchId, null, categoryId, ct);

    /// <summary>
    /// IS NOT DISTINCT FROM makes a null argument match only a NULL column, where plain equality
    /// would match nothing. For example, productId=P and categoryId=null finds a row (P, NULL) but
    /// not (P, C). LIMIT 1 stops QuerySingleOrDefaultAsync from throwing when duplicate live rows
    /// exist. With no ORDER BY, which duplicate is returned is unspecified.
    /// </summary>
    public async Task<KitchenRoutingRule?> FindRuleAsync(Guid branchId, Guid? productId, Guid? categoryId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM routing_rules
            WHERE tenant_id = @TenantId AND branch_id = @BranchId
              AND is_deleted = false
              AND product_id IS NOT DISTINCT FROM @ProductId
              AND category_id IS NOT DISTINCT FROM @CategoryId
            LIMIT 1;
            """;
        return await Uow.Connection.QuerySingleOrDefaultAsync<KitchenRoutingRule>(
            new CommandDefinition(sql, new { TenantId = tenant.TenantId, BranchId = branchId, ProductId = productId, CategoryId = categoryId },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Product rules come first in product_id order, then category-only rules, and a row with
    /// neither key set ends up last.
    /// </summary>
    public async Task<IReadOnlyList<KitchenRoutingRule>> ListRulesAsync(Guid branchId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM routing_rules
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
            ORDER BY product_id NULLS LAST, category_id NULLS LAST;
            """;
        var rows = await Uow.Connection.QueryAsync<KitchenRoutingRule>(
            new CommandDefinition(sql, new { TenantId = tenant.TenantId, BranchId = branchId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Soft-deletes every live rule with exactly this product/category pair, matched the same
    /// null-safe way as FindRuleAsync. RETURNING id yields one id per affected row, and each id
    /// gets a delete outbox entry carrying the id and the branch. When nothing matches, nothing is
    /// enqueued.
    /// </summary>
    public async Task SoftDeleteRuleAsync(Guid branchId, Guid? productId, Guid? categoryId, CancellationToken ct = default)
    {
        const string sql = """
            UPDATE routing_rules
            SET is_deleted = true, updated_at_utc = @Now
            WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
              AND product_id IS NOT DISTINCT FROM @ProductId
              AND category_id IS NOT DISTINCT FROM @CategoryId RETURNING id;
            """;
        var ids = await Uow.Connection.QueryAsync<Guid>(
            new CommandDefinition(sql,
                new { TenantId = tenant.TenantId, BranchId = branchId, ProductId = productId, CategoryId = categoryId, Now = clock.UtcNow },
                Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        foreach (var id in ids)
            await Outbox.EnqueueAsync(TableName, id, "delete",
                OutboxJson.Serialize(new { id, branchId }), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Auditing runs before the INSERT so the generated Id, tenant and timestamps are both stored
    /// and included in the outbox payload.
    /// </summary>
    public override async Task InsertAsync(KitchenRoutingRule entity, CancellationToken ct = default)
    {
        FillAudit(entity);
        const string sql = """
            INSERT INTO routing_rules
            (id, tenant_id, branch_id, product_id, category_id, station_id,
             created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES (@Id, @TenantId, @BranchId, @ProductId, @CategoryId, @StationId,
             @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only station_id and the update audit columns change, so an existing rule keeps its branch,
    /// product and category. The WHERE clause takes tenant_id from the entity itself, so the entity
    /// must already carry its tenant. Deleted rows are not updated.
    /// </summary>
    public override async Task UpdateAsync(KitchenRoutingRule entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = clock.UtcNow;
        const string sql = """
            UPDATE routing_rules SET station_id = @StationId,
            updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
            """;
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A caller-supplied Id or CreatedAtUtc is kept, and each is filled only when it is empty or
    /// default. TenantId is always overwritten with the current tenant. On a fresh entity,
    /// CreatedAtUtc and UpdatedAtUtc get the same clock reading.
    /// </summary>
    private void FillAudit(KitchenRoutingRule entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = tenant.TenantId;
        var now = clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
