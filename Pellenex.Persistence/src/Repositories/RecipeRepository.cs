/*
 * Reads and writes recipe data for the current tenant with Dapper: products' consumption policy,
 * recipes and their lines, and the ingredient lines of modifier options. Every command runs on the
 * unit of work's connection and transaction, and every query and update filters by the tenant id
 * from ITenantContext; inserts get that id stamped by FillAuditOnInsert. Each write also enqueues
 * outbox rows through the same unit of work, so data and outbox entries commit or roll back
 * together when a transaction is open. LockAndGetNextVersionAsync takes a row lock that only
 * protects version numbering while the caller's transaction stays open until the new recipe is
 * inserted.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Common;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class RecipeRepository : IRecipeRepository
{
  /// <summary>
  /// Supplies the Connection and Transaction handed to every CommandDefinition, so all statements
  /// here join whatever transaction the caller opened.
  /// </summary>
  private readonly IUnitOfWork _uow;
  private readonly IOutboxEnqueuer _outbox;
  private readonly ITenantContext _tenant;
  /// <summary>
  /// Read once per write statement, so all rows touched by one UPDATE share a single timestamp.
  /// </summary>
  private readonly IClock _clock;

  public RecipeRepository(
      IUnitOfWork uow,
      IOutboxEnqueuer outbox,
      ITenantContext tenant,
      IClock clock)
  {
    _uow = uow;
    _outbox = outbox;
    _tenant = tenant;
    _clock = clock;
  }

  public async Task<IReadOnlyList<RecipeProductRef>> ListProductRefsAsync(
      IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
  {
    // An empty input returns an empty array without a database round trip.
    if (productIds.Count == 0)
    {
      return Array.Empty<RecipeProductRef>();
    }

    // Ids that are unknown or belong to another tenant are dropped, so the result can be shorter
    // than the input. Soft-deleted products are returned together with their is_deleted flag, so
    // callers can see them.
    const string sql = """
SELECT id, name, unit_id, consumption_policy, last_purchase_price, is_deleted
FROM products
WHERE tenant_id = @TenantId AND id = ANY(@Ids);
""";

    var rows = await _uow.Connection.QueryAsync<RecipeProductRef>(
        new CommandDefinition(
            sql,
            new { TenantId = _tenant.TenantId, Ids = productIds.ToArray() },
            _uow.Transaction,
            cancellationToken: ct))
        .ConfigureAwait(false);

    return rows.AsList();
  }

  /// <summary>
  /// Tek satır UPDATE + tek outbox satırı.
  /// </summary>
  public async Task<bool> SetConsumptionPolicyAsync(
      Guid productId, string policy, Guid? userId, CancellationToken ct = default)
  {
    // Policy is bound explicitly as a string. A null userId is sent as a database NULL.
    var p = new DynamicParameters();
    p.Add("Id", productId);
    p.Add("TenantId", _tenant.TenantId);
    p.Add("Policy", policy, DbType.String);
    p.Add("Now", _clock.UtcNow);
    p.Add("UserId", userId);

    // The is_deleted guard leaves soft-deleted products untouched. RETURNING * yields the full
    // updated row for the outbox payload.
    const string sql = """
UPDATE products
SET consumption_policy = @Policy, updated_at_utc = @Now, updated_by = @UserId
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING *;
""";

    var updated = await _uow.Connection.QuerySingleOrDefaultAsync<Product>(
        new CommandDefinition(sql, p, _uow.Transaction, cancellationToken: ct))
        .ConfigureAwait(false);

    // No row matched: the product is missing, belongs to another tenant, or is soft-deleted. In
    // that case no outbox entry is written.
    if (updated is null)
    {
      return false;
    }

    // The payload is the row as stored after the update, including the new updated_at_utc.
    await _outbox.EnqueueAsync(
        "products", updated.Id, "update",
        OutboxJson.Serialize(updated), ct).ConfigureAwait(false);
    return true;
  }

  /// <inheritdoc />
  public async Task<bool> IsUsedAsIngredientAsync(Guid productId, CancellationToken ct = default)
  {
    // True if the product is in a live line of an active, non-deleted recipe, or in any
    // non-deleted modifier option line. Lines of inactive recipes do not count. The modifier
    // branch does not check the option's own state.
    const string sql = """
SELECT EXISTS (
    SELECT 1 FROM recipe_lines rl
    JOIN recipes r ON r.id = rl.recipe_id
    WHERE rl.tenant_id = @TenantId AND rl.ingredient_product_id = @Id AND rl.is_deleted = false
      AND r.is_active = true AND r.is_deleted = false)
    OR EXISTS (
    SELECT 1 FROM modifier_option_recipe_lines ml
    WHERE ml.tenant_id = @TenantId AND ml.ingredient_product_id = @Id AND ml.is_deleted = false);
""";

    return await _uow.Connection.ExecuteScalarAsync<bool>(
        new CommandDefinition(
            sql, new { Id = productId, TenantId = _tenant.TenantId }, _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async Task<int> LockAndGetNextVersionAsync(Guid productId, CancellationToken ct = default)
  {
    // FOR UPDATE locks the product row until the surrounding transaction ends. Concurrent callers
    // for the same product therefore wait here instead of computing the same next version. If the
    // product does not exist, nothing is locked, but a version is still returned.
    const string lockSql = "SELECT id FROM products WHERE id = @Id AND tenant_id = @TenantId FOR UPDATE;";
    await _uow.Connection.ExecuteAsync(
        new CommandDefinition(lockSql, new { Id = productId, TenantId = _tenant.TenantId },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

    // MAX spans soft-deleted recipes too, so their numbers are not reused. For example, versions
    // 1, 2 and a deleted 3 give 4, and no recipes at all give COALESCE(NULL, 0) + 1 = 1.
    const string verSql = """
SELECT COALESCE(MAX(version), 0)::int + 1 FROM recipes WHERE product_id = @Id AND tenant_id = @TenantId;
""";

    return await _uow.Connection.ExecuteScalarAsync<int>(
        new CommandDefinition(verSql, new { Id = productId, TenantId = _tenant.TenantId },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async Task<IReadOnlyList<Recipe>> ListRecipesByProductAsync(Guid productId, CancellationToken ct = default)
  {
    // Inactive versions are included, but deleted ones are not. The newest version comes first.
    const string sql = """
SELECT * FROM recipes
WHERE product_id = @Id AND tenant_id = @TenantId AND is_deleted = false
ORDER BY version DESC;
""";
    var list = await _uow.Connection.QueryAsync<Recipe>(
        new CommandDefinition(sql, new { Id = productId, TenantId = _tenant.TenantId },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    return list.AsList();
  }

  /// <inheritdoc />
  public async Task<IReadOnlyList<Recipe>> ListRecipesByIdsAsync(
      IReadOnlyCollection<Guid> recipeIds, CancellationToken ct = default)
  {
    if (recipeIds.Count == 0)
    {
      return Array.Empty<Recipe>();
    }

    // Unlike ListRecipesByProductAsync, this has no is_deleted filter, so soft-deleted recipes are
    // returned.
    const string sql = "SELECT * FROM recipes WHERE tenant_id = @TenantId AND id = ANY(@Ids);";
    var list = await _uow.Connection.QueryAsync<Recipe>(
        new CommandDefinition(sql, new { TenantId = _tenant.TenantId, Ids = recipeIds.ToArray() },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    return list.AsList();
  }

  /// <inheritdoc />
  public async Task<IReadOnlyDictionary<Guid, Guid>> GetActiveRecipeIdsAsync(IReadOnlyCollection<Guid> productIds, CancellationToken ct = default)
  {
    if (productIds.Count == 0)
    {
      return new Dictionary<Guid, Guid>();
    }

    // Products without an active, non-deleted recipe are missing from the result. ToDictionary
    // throws if one product has two active rows.
    const string sql = """
SELECT product_id, id FROM recipes
WHERE tenant_id = @TenantId AND product_id = ANY(@Ids) AND is_active = true AND is_deleted = false;
""";
    var rows = await _uow.Connection.QueryAsync<(Guid ProductId, Guid RecipeId)>(
        new CommandDefinition(sql, new { TenantId = _tenant.TenantId, Ids = productIds.ToArray() },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    return rows.ToDictionary(r => r.ProductId, r => r.RecipeId);
  }

  /// <inheritdoc />
  public async Task<IReadOnlyList<RecipeLine>> ListLinesByRecipeIdsAsync(
      IReadOnlyCollection<Guid> recipeIds, CancellationToken ct = default)
  {
    if (recipeIds.Count == 0)
    {
      return Array.Empty<RecipeLine>();
    }

    // The id tiebreaker keeps lines with equal sort_order in a stable order.
    const string sql = """
SELECT * FROM recipe_lines
WHERE tenant_id = @TenantId AND recipe_id = ANY(@Ids) AND is_deleted = false
ORDER BY recipe_id, sort_order, id;
""";
    var list = await _uow.Connection.QueryAsync<RecipeLine>(
        new CommandDefinition(sql, new { TenantId = _tenant.TenantId, Ids = recipeIds.ToArray() },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    return list.AsList();
  }

  /// <inheritdoc />
  public async Task DeactivateRecipesAsync(Guid productId, Guid? userId, CancellationToken ct = default)
  {
    // Switches off every active recipe of the product, including soft-deleted ones, since only
    // is_active is filtered. The returned ids feed the outbox as updates.
    const string sql = """
UPDATE recipes SET is_active = false, updated_at_utc = @Now, updated_by = @UserId
WHERE product_id = @Id AND tenant_id = @TenantId AND is_active = true
RETURNING id;
""";
    var ids = await _uow.Connection.QueryAsync<Guid>(
        new CommandDefinition(sql,
            new { Id = productId, TenantId = _tenant.TenantId, Now = _clock.UtcNow, UserId = userId },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    await Outbox.OutboxRowEnqueue.EnqueueManyAsync(_uow, _outbox, "recipes", ids, "update", ct).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async Task InsertRecipeAsync(Recipe recipe, CancellationToken ct = default)
  {
    // Runs before the INSERT so the generated Id, the tenant and the timestamps are part of the
    // bound parameters and of the id sent to the outbox.
    FillAuditOnInsert(recipe);
    const string sql = """
INSERT INTO recipes
  (id, tenant_id, product_id, version, is_active, yield_quantity, note,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
VALUES
  (@Id, @TenantId, @ProductId, @Version, @IsActive, @YieldQuantity, @Note,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);
""";
    await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, recipe, _uow.Transaction, cancellationToken: ct))
        .ConfigureAwait(false);
    await Outbox.OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "recipes", recipe.Id, "insert", ct).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async Task InsertRecipeLineAsync(RecipeLine line, CancellationToken ct = default)
  {
    // Fills in the line's id, tenant and timestamps the same way, before the SQL binds them.
    FillAuditOnInsert(line);
    const string sql = """
INSERT INTO recipe_lines
  (id, tenant_id, recipe_id, ingredient_product_id, quantity, unit_id, conversion_factor, waste_percent, sort_order,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
VALUES
  (@Id, @TenantId, @RecipeId, @IngredientProductId, @Quantity, @UnitId, @ConversionFactor, @WastePercent, @SortOrder,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);
""";
    await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, line, _uow.Transaction, cancellationToken: ct))
        .ConfigureAwait(false);
    await Outbox.OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "recipe_lines", line.Id, "insert", ct).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async Task<bool> ModifierOptionExistsAsync(Guid optionId, CancellationToken ct = default)
  {
    const string sql = "SELECT EXISTS (SELECT 1 FROM modifier_options WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false);";
    return await _uow.Connection.ExecuteScalarAsync<bool>(
        new CommandDefinition(sql, new { Id = optionId, TenantId = _tenant.TenantId },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async Task<IReadOnlyList<ModifierOptionRecipeLine>> ListModifierOptionLinesAsync(
      IReadOnlyCollection<Guid> optionIds, CancellationToken ct = default)
  {
    if (optionIds.Count == 0)
    {
      return Array.Empty<ModifierOptionRecipeLine>();
    }

    const string sql = """
SELECT * FROM modifier_option_recipe_lines
WHERE tenant_id = @TenantId AND modifier_option_id = ANY(@Ids) AND is_deleted = false
ORDER BY modifier_option_id, sort_order, id;
""";
    var list = await _uow.Connection.QueryAsync<ModifierOptionRecipeLine>(
        new CommandDefinition(sql, new { TenantId = _tenant.TenantId, Ids = optionIds.ToArray() },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    return list.AsList();
  }

  /// <inheritdoc />
  public async Task ReplaceModifierOptionLinesAsync(
      Guid optionId, IReadOnlyList<ModifierOptionRecipeLine> lines, Guid? userId, CancellationToken ct = default)
  {
    // The old lines are soft-deleted first, then the new ones are inserted. The new rows are
    // inserted with is_deleted = false, and running the UPDATE first keeps it from catching them.
    // Old rows stay in the table as deleted. An empty list just clears the option.
    const string softDelete = """
UPDATE modifier_option_recipe_lines SET is_deleted = true, updated_at_utc = @Now, updated_by = @UserId
WHERE modifier_option_id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING id;
""";
    var deletedIds = await _uow.Connection.QueryAsync<Guid>(
        new CommandDefinition(softDelete,
            new { Id = optionId, TenantId = _tenant.TenantId, Now = _clock.UtcNow, UserId = userId },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    await Outbox.OutboxRowEnqueue.EnqueueManyAsync(
        _uow, _outbox, "modifier_option_recipe_lines", deletedIds, "update", ct).ConfigureAwait(false);

    const string insert = """
INSERT INTO modifier_option_recipe_lines
  (id, tenant_id, modifier_option_id, ingredient_product_id, quantity, sort_order,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
VALUES
  (@Id, @TenantId, @ModifierOptionId, @IngredientProductId, @Quantity, @SortOrder,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);
""";
    foreach (var line in lines)
    {
      // This mutates the caller's line objects (Id, TenantId, timestamps), so after the call the
      // caller sees the stored values.
      FillAuditOnInsert(line);
      await _uow.Connection.ExecuteAsync(new CommandDefinition(insert, line, _uow.Transaction, cancellationToken: ct))
          .ConfigureAwait(false);
      await Outbox.OutboxRowEnqueue.EnqueueAsync(
          _uow, _outbox, "modifier_option_recipe_lines", line.Id, "insert", ct).ConfigureAwait(false);
    }
  }

  /// <inheritdoc />
  public async Task<IReadOnlyList<Guid>> ListExistingUnitIdsAsync(IReadOnlyCollection<Guid> unitIds, CancellationToken ct = default)
  {
    if (unitIds.Count == 0)
    {
      return Array.Empty<Guid>();
    }

    // Returns the subset of ids that exist and are not deleted. Callers can diff it against the
    // input to find invalid units.
    const string sql = "SELECT id FROM units WHERE tenant_id = @TenantId AND id = ANY(@Ids) AND is_deleted = false;";
    var rows = await _uow.Connection.QueryAsync<Guid>(
        new CommandDefinition(sql, new { TenantId = _tenant.TenantId, Ids = unitIds.ToArray() },
                              _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    return rows.AsList();
  }

  /// <summary>
  /// Keeps a caller-supplied Id and CreatedAtUtc if they are set; otherwise a Guid.Empty Id gets a
  /// new Guid and a default CreatedAtUtc gets the current time. TenantId, UpdatedAtUtc, IsDeleted
  /// and RowVersion are always overwritten. CreatedBy and UpdatedBy are left as the caller set
  /// them.
  /// </summary>
  private void FillAuditOnInsert(EntityBase entity)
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
    entity.IsDeleted = false;
    // Inserted rows start at row version 0.
    entity.RowVersion = 0L;
  }
}
