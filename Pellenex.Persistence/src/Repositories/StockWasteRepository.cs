/*
 * Persists and lists waste entries for the current tenant over the unit of work's connection and
 * transaction, with no outbox step. An insert first passes the entry through StockCostAudit.Fill
 * for id, tenant, timestamps, IsDeleted and RowVersion. It then binds the entry's properties by
 * name, with ReasonCode and CostSource added explicitly as strings. Reads skip soft-deleted rows,
 * and the list joins product and user names.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// <see cref="IStockWasteRepository"/> uygulaması: fire/zayiat kayıtları. Her sorgu <c>tenant_id</c> ile süzülür.
/// Outbox yok (<c>stock_waste_entries</c> senkronize edilmez). Liste, ürün ve kullanıcı adlarıyla birleştirilmiş satırları döner.
/// </summary>
internal sealed class StockWasteRepository : IStockWasteRepository
{
    private readonly IUnitOfWork uow;
    private readonly ITenantContext tenant;
    /// <summary>
    /// Used only to timestamp inserts through StockCostAudit.Fill.
    /// </summary>
    private readonly IClock clock;

    public StockWasteRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        this.uow = uow;
        this.tenant = tenant;
        this.clock = clock;
    }

    /// <summary>
    /// Returns null for an absent, soft-deleted or other-tenant id. Columns are mapped onto
    /// StockWasteEntry by Dapper.
    /// </summary>
    public Task<StockWasteEntry?> GetAsync(Guid id, CancellationToken ct = default) =>
        uow.Connection.QuerySingleOrDefaultAsync<StockWasteEntry>(new CommandDefinition(
            "SELECT * FROM stock_waste_entries WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;",
            new { Id = id, tenant.TenantId }, transaction: uow.Transaction, cancellationToken: ct));

    public Task InsertAsync(StockWasteEntry entry, CancellationToken ct = default)
    {
        // Fill mutates the entry in place before the parameters are built, so the bound Id, tenant
        // and timestamps are the filled values, and the caller's object keeps them afterwards.
        StockCostAudit.Fill(entry, tenant.TenantId, clock.UtcNow);

        // ReasonCode ve CostSource açıkça DbType.String ile bağlanır.
        var p = new DynamicParameters(entry);
        p.Add("ReasonCode", entry.ReasonCode, System.Data.DbType.String);
        p.Add("CostSource", entry.CostSource, System.Data.DbType.String);
        const string Sql =
            """
            INSERT INTO stock_waste_entries
              (id, tenant_id, branch_id, warehouse_id, product_id, quantity, reason_code, note, as_recipe, recipe_id,
               unit_cost, cost_source, recorded_by, occurred_at_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES
              (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @Quantity, @ReasonCode, @Note, @AsRecipe, @RecipeId,
               @UnitCost, @CostSource, @RecordedBy, @OccurredAtUtc,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);
            """;
        // The task is returned unawaited, so the caller must await it for the insert to complete
        // and for any error to surface.
        return uow.Connection.ExecuteAsync(new CommandDefinition(
            Sql, p, transaction: uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Uses a half-open window on occurred_at_utc and lists the newest entries first. A missing
    /// product gives product_name '', and a missing user gives a null recorded_by_name.
    /// </summary>
    public async Task<IReadOnlyList<StockWasteListRow>> ListAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        const string Sql =
            """
            SELECT w.id, w.product_id, COALESCE(p.name, '') AS product_name, w.quantity, w.reason_code, w.note,
                   w.as_recipe, w.unit_cost, w.cost_source, w.recorded_by, u.full_name AS recorded_by_name, w.occurred_at_utc
            FROM stock_waste_entries w
            LEFT JOIN products p ON p.id = w.product_id AND p.tenant_id = @TenantId
            LEFT JOIN users u ON u.id = w.recorded_by AND u.tenant_id = @TenantId
            WHERE w.tenant_id = @TenantId AND w.is_deleted = false
              AND w.occurred_at_utc >= @FromUtc AND w.occurred_at_utc < @ToUtc
            ORDER BY w.occurred_at_utc DESC, w.id;
            """;
        var rows = await uow.Connection.QueryAsync<StockWasteListRow>(new CommandDefinition(
            Sql, new { tenant.TenantId, FromUtc = fromUtc, ToUtc = toUtc }, transaction: uow.Transaction, cancellationToken: ct));
        return rows.AsList();
    }
}
