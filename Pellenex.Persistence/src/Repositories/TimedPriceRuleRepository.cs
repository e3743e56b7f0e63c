/*
 * Stores time-window discount rules through the shared modifier base, which also supplies the
 * Clock and the audit helper. It also provides two lookups used when a rule is applied. One
 * expands category ids to their products. The other finds, for each price list and product, the
 * price in effect at a given moment. Both lookups return an empty list without querying when given
 * no ids. Every query filters by the current tenant and skips deleted rows.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>The time-based discount engine's rule store.</summary>
internal sealed class TimedPriceRuleRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    : ModifierRepositoryBase<TimedPriceRule>(uow, outbox, tenant, clock), ITimedPriceRuleRepository
{
    protected override string TableName => "timed_price_rules";

    /// <summary>
    /// Rules are ordered by name, with the oldest first among equal names.
    /// </summary>
    public override async Task<IReadOnlyList<TimedPriceRule>> ListAsync(CancellationToken ct = default)
        => (await Uow.Connection.QueryAsync<TimedPriceRule>(
            new CommandDefinition("SELECT * FROM timed_price_rules WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY name, created_at_utc;",
                new { Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();

    /// <summary>Every product assigned to any of the given categories (non-deleted only);
    /// a rule with a category scope fans out to these.</summary>
    public async Task<IReadOnlyList<(Guid CategoryId, Guid ProductId)>> ListProductsByCategoriesAsync(
        IReadOnlyCollection<Guid> categoryIds, CancellationToken ct = default)
    {
        // Skipping the round trip on empty input also avoids binding an empty array to ANY.
        if (categoryIds.Count == 0) return Array.Empty<(Guid, Guid)>();
        // The column order matches the tuple's element order, category first and product second.
        return (await Uow.Connection.QueryAsync<(Guid CategoryId, Guid ProductId)>(new CommandDefinition(
            """
            SELECT category_id AS CategoryId, id AS ProductId FROM products
            WHERE category_id = ANY(@Ids) AND tenant_id = @TenantId AND is_deleted = false;
            """,
            new { Ids = categoryIds.ToArray(), Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    public async Task<IReadOnlyList<(Guid PriceListId, Guid ProductId, decimal Amount)>> ListListPricesAsync(
        IReadOnlyCollection<Guid> priceListIds, DateTime atUtc, CancellationToken ct = default)
    {
        // Empty input returns an empty list without a query.
        if (priceListIds.Count == 0) return Array.Empty<(Guid, Guid, decimal)>();
        // The window keeps prices with valid_from <= atUtc < valid_to, and a null valid_to is
        // open-ended. DISTINCT ON with valid_from_utc DESC then keeps only the latest-starting
        // price for each list and product pair. For example, take a price of 10 from T1 with no
        // end and a price of 12 from a later T2. At a moment after T2, both qualify and 12 is
        // returned; before T2, only 10 is returned.
        return (await Uow.Connection.QueryAsync<(Guid PriceListId, Guid ProductId, decimal Amount)>(new CommandDefinition(
            """
            SELECT DISTINCT ON (pr.price_list_id, pr.product_id)
                   pr.price_list_id AS PriceListId, pr.product_id AS ProductId, pr.amount AS Amount
            FROM prices pr
            WHERE pr.price_list_id = ANY(@Ids) AND pr.tenant_id = @TenantId AND pr.is_deleted = false
              AND pr.valid_from_utc <= @AtUtc AND (pr.valid_to_utc IS NULL OR pr.valid_to_utc > @AtUtc)
            ORDER BY pr.price_list_id, pr.product_id, pr.valid_from_utc DESC;
            """,
            new { Ids = priceListIds.ToArray(), Tenant.TenantId, AtUtc = atUtc }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }

    public override async Task InsertAsync(TimedPriceRule entity, CancellationToken ct = default)
    {
        // The audit fields are filled by the base helper before the entity is bound.
        FillAuditOnInsert(entity);
        // The rule's scope columns (product, category and price list) are written as given; this
        // method does not check that any of them is set.
        await Uow.Connection.ExecuteAsync(new CommandDefinition("""
            INSERT INTO timed_price_rules
              (id, tenant_id, name, days_mask, start_minute, end_minute, product_id, category_id, price_list_id, discount_percent, is_active,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @Name, @DaysMask, @StartMinute, @EndMinute, @ProductId, @CategoryId, @PriceListId, @DiscountPercent, @IsActive,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);
            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(TimedPriceRule entity, CancellationToken ct = default)
    {
        // The SET list leaves row_version, the creation fields, tenant and is_deleted unchanged,
        // and the WHERE clause matches on id and tenant only.
        entity.UpdatedAtUtc = Clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition("""
            UPDATE timed_price_rules SET
              name = @Name, days_mask = @DaysMask, start_minute = @StartMinute, end_minute = @EndMinute,
              product_id = @ProductId, category_id = @CategoryId, price_list_id = @PriceListId, discount_percent = @DiscountPercent,
              is_active = @IsActive, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // An "update" entry is queued after the UPDATE returns, carrying the newly stamped
        // UpdatedAtUtc.
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }
}
