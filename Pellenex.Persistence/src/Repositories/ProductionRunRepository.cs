/*
 * Persists and reads production runs for the current tenant over the unit of work's connection and
 * transaction, with no outbox step. An insert first passes the run through StockCostAudit.Fill,
 * which sets the id, tenant, timestamps, IsDeleted and RowVersion from the injected clock. The
 * run's properties are then bound by name into the INSERT. Reads skip soft-deleted rows, and the
 * list query joins product, recipe and user names for display.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// <see cref="IProductionRunRepository"/> uygulaması: üretim kayıtları. Her sorgu <c>tenant_id</c> ile süzülür.
/// Outbox yok (<c>production_runs</c> senkronize edilmez). Liste, ürün, reçete sürümü ve kullanıcı adıyla birleştirilmiş satırları döner.
/// </summary>
internal sealed class ProductionRunRepository : IProductionRunRepository
{
    private readonly IUnitOfWork uow;
    private readonly ITenantContext tenant;
    /// <summary>
    /// Used only to timestamp inserts through StockCostAudit.Fill.
    /// </summary>
    private readonly IClock clock;

    public ProductionRunRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        this.uow = uow;
        this.tenant = tenant;
        this.clock = clock;
    }

    /// <summary>
    /// Returns null when the id is absent, soft-deleted or belongs to another tenant. SELECT *
    /// relies on Dapper mapping the columns onto ProductionRun's properties.
    /// </summary>
    public Task<ProductionRun?> GetAsync(Guid id, CancellationToken ct = default) =>
        uow.Connection.QuerySingleOrDefaultAsync<ProductionRun>(new CommandDefinition(
            "SELECT * FROM production_runs WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;",
            new { Id = id, tenant.TenantId }, transaction: uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Fill mutates the run in place, so after this call the caller's object holds the generated Id
    /// and audit times. CreatedBy and UpdatedBy are not set by Fill and must already be on the run.
    /// The task is returned unawaited, so the caller must await it to see completion or errors.
    /// </summary>
    public Task InsertAsync(ProductionRun run, CancellationToken ct = default)
    {
        StockCostAudit.Fill(run, tenant.TenantId, clock.UtcNow);
        const string Sql =
            """
            INSERT INTO production_runs
              (id, tenant_id, branch_id, warehouse_id, product_id, recipe_id, quantity, produced_quantity, total_cost,
               cost_known, recorded_by, occurred_at_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES
              (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @RecipeId, @Quantity, @ProducedQuantity, @TotalCost,
               @CostKnown, @RecordedBy, @OccurredAtUtc,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);
            """;
        return uow.Connection.ExecuteAsync(new CommandDefinition(
            Sql, run, transaction: uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Uses a half-open window on occurred_at_utc and lists the newest runs first, with id as a
    /// tie-breaker. The LEFT JOINs keep runs whose product, recipe or user is missing. product_name
    /// then falls back to '', while recipe_version and recorded_by_name come back null.
    /// </summary>
    public async Task<IReadOnlyList<ProductionRunListRow>> ListAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        const string Sql =
            """
            SELECT pr.id, pr.product_id, COALESCE(p.name, '') AS product_name, pr.recipe_id, r.version AS recipe_version,
                   pr.quantity, pr.produced_quantity, pr.total_cost, pr.cost_known, pr.recorded_by,
                   u.full_name AS recorded_by_name, pr.occurred_at_utc
            FROM production_runs pr
            LEFT JOIN products p ON p.id = pr.product_id AND p.tenant_id = @TenantId
            LEFT JOIN recipes r ON r.id = pr.recipe_id AND r.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = pr.recorded_by AND u.tenant_id = @TenantId
            WHERE pr.tenant_id = @TenantId AND pr.is_deleted = false
              AND pr.occurred_at_utc >= @FromUtc AND pr.occurred_at_utc < @ToUtc
            ORDER BY pr.occurred_at_utc DESC, pr.id;
            """;
        var rows = await uow.Connection.QueryAsync<ProductionRunListRow>(new CommandDefinition(
            Sql, new { tenant.TenantId, FromUtc = fromUtc, ToUtc = toUtc }, transaction: uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }
}
