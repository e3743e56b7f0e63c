/*
 * Holds two tenant-scoped stores: one for per-product food information, with an outbox entry on
 * each write, and one for a tenant's menu language list, kept as a single comma-joined row. The
 * food-info repository takes Tenant, Clock and FillAuditOnInsert from its base. Like the other
 * catalog repositories, it enqueues an outbox entry only after its SQL command returns. The
 * language settings use no outbox and no clock: SetAsync upserts the row and GetAsync splits it
 * back into a list.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;
using System.Text.Json;

namespace Pellenex.Persistence.Repositories;

// --- Product food info (allergens) ------------------------------------------
internal sealed class ProductFoodInfoRepository : ModifierRepositoryBase<ProductFoodInfo>, IProductFoodInfoRepository
{
    public ProductFoodInfoRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant, clock) { }

    protected override string TableName => "product_food_info";

    public override async Task<IReadOnlyList<ProductFoodInfo>> ListAsync(CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<ProductFoodInfo>(new CommandDefinition(
            "SELECT * FROM product_food_info WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY product_id;",
            new { TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing when several live rows share a
    /// product, and no row yields null.
    /// </summary>
    public Task<ProductFoodInfo?> GetByProductAsync(Guid productId, CancellationToken ct = default)
        => Uow.Connection.QuerySingleOrDefaultAsync<ProductFoodInfo>(new CommandDefinition(
            "SELECT * FROM product_food_info WHERE product_id = @ProductId AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;",
            new { ProductId = productId, TenantId = Tenant.TenantId }, transaction: Uow.Transaction, cancellationToken: ct));

    public override async Task InsertAsync(ProductFoodInfo entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO product_food_info
  (id, tenant_id, product_id, contains, traces, tags,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @ProductId, @Contains, @Traces, @Tags,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);",
            entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ProductFoodInfo entity, CancellationToken ct = default)
    {
        // Only UpdatedAtUtc is stamped here. TenantId is not reset, so the WHERE clause uses
        // whatever tenant the entity carries. The statement leaves product_id, row_version and
        // is_deleted as stored.
        entity.UpdatedAtUtc = Clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE product_food_info SET
  contains = @Contains, traces = @Traces, tags = @Tags, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId;",
            entity, transaction: Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}

// --- Menu language settings (single row per tenant) -------------------------
internal sealed class MenuLanguageSettingsRepository : IMenuLanguageSettingsRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    public MenuLanguageSettingsRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    public async Task<IReadOnlyList<string>> GetAsync(CancellationToken ct = default)
    {
        // QuerySingleOrDefaultAsync returns null when the tenant has no row. The unique tenant_id
        // that ON CONFLICT in SetAsync relies on means the query sees at most one row.
        var raw = await _uow.Connection.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
            "SELECT languages FROM menu_language_settings WHERE tenant_id = @T;",
            new { T = _tenant.TenantId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // A missing or blank value gives an empty list. Otherwise " en, de,,fr " becomes en, de,
        // fr, because entries are trimmed and empty ones dropped.
        return string.IsNullOrWhiteSpace(raw)
            ? Array.Empty<string>()
            : raw!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// The list is stored joined with commas and no escaping, so ["en","fr"] is written as "en,fr".
    /// An empty list is written as an empty string, which GetAsync reads back as an empty list. The
    /// time and user come from the caller, not from a clock.
    /// </summary>
    public Task SetAsync(IReadOnlyList<string> languages, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
        => _uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO menu_language_settings (tenant_id, languages, updated_at_utc, updated_by)
VALUES (@T, @L, @At, @By)
ON CONFLICT (tenant_id) DO UPDATE SET languages = EXCLUDED.languages, updated_at_utc = EXCLUDED.updated_at_utc, updated_by = EXCLUDED.updated_by;",
            new { T = _tenant.TenantId, L = string.Join(',', languages), At = nowUtc, By = userId },
            transaction: _uow.Transaction, cancellationToken: ct));
}
