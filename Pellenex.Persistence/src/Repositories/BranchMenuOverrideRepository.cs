/*
 * Persists per-branch menu adjustments for the current tenant: price overrides on a product or on
 * one of its modifier options, and a per-product closed flag. Reads are tenant-, branch- and
 * product-scoped queries run on the unit of work's connection and transaction. Writes first look
 * up the live row under a row lock, then insert or update it, or soft-delete it. Each write then
 * calls EnqueueAsync, which reads the written row back as JSON inside the same transaction and
 * hands it to the outbox.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class BranchMenuOverrideRepository : IBranchMenuOverrideRepository
{
    /// <summary>
    /// Substituted for a null option on both sides of a COALESCE, so a null modifier option matches
    /// a stored null, which a plain = comparison would not.
    /// </summary>
    private static readonly Guid NoOption = Guid.Empty;

    private readonly IUnitOfWork _uow;
    private readonly IOutboxEnqueuer _outbox;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public BranchMenuOverrideRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// The product-level override, with a null option, sorts ahead of option-level ones, and each
    /// group is ordered by start time. Soft-deleted rows are excluded, but expired rows are not.
    /// </summary>
    public async Task<IReadOnlyList<BranchPriceOverrideRow>> ListPriceOverridesAsync(Guid branchId, Guid productId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT id AS Id, product_id AS ProductId, modifier_option_id AS ModifierOptionId, price AS Price,
       valid_from_utc AS ValidFromUtc, valid_to_utc AS ValidToUtc, updated_at_utc AS UpdatedAtUtc
FROM branch_price_overrides
WHERE tenant_id = @T AND branch_id = @B AND product_id = @P AND is_deleted = false
ORDER BY modifier_option_id NULLS FIRST, valid_from_utc;";
        var rows = await _uow.Connection.QueryAsync<BranchPriceOverrideRow>(new CommandDefinition(sql,
            new { T = _tenant.TenantId, B = branchId, P = productId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// EXISTS always yields exactly one boolean, so a product with no availability row reads as
    /// open (false).
    /// </summary>
    public async Task<bool> IsClosedAsync(Guid branchId, Guid productId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT EXISTS (SELECT 1 FROM branch_product_availability
               WHERE tenant_id = @T AND branch_id = @B AND product_id = @P AND is_deleted = false AND is_closed = true);";
        return await _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(sql,
            new { T = _tenant.TenantId, B = branchId, P = productId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Find-then-write upsert keyed on tenant, branch, product and option, where the option may be
    /// null. FOR UPDATE locks a matched row until the transaction ends. The UPDATE below filters
    /// only by id, relying on that id having come from the tenant-scoped lookup.
    /// </summary>
    public async Task UpsertPriceOverrideAsync(Guid branchId, Guid productId, Guid? modifierOptionId, decimal price,
        DateTime validFromUtc, DateTime? validToUtc, Guid? userId, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;

        const string findSql = @"
SELECT id FROM branch_price_overrides
WHERE tenant_id = @T AND branch_id = @B AND product_id = @P
  AND COALESCE(modifier_option_id, @None) = COALESCE(@O, @None) AND is_deleted = false
LIMIT 1 FOR UPDATE;";
        var existing = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(findSql,
            new { T = _tenant.TenantId, B = branchId, P = productId, O = modifierOptionId, None = NoOption },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // A fresh id is generated only for the insert path; when a row exists, its id is reused
        // and the outbox operation becomes "update".
        var id = existing ?? Guid.NewGuid();
        var parameters = new { Id = id, T = _tenant.TenantId, B = branchId, P = productId, O = modifierOptionId, Price = price, From = validFromUtc, To = validToUtc, Now = now, U = userId };

        if (existing is null)
        {
            const string ins = @"
INSERT INTO branch_price_overrides
 (id, tenant_id, branch_id, product_id, modifier_option_id, price, valid_from_utc, valid_to_utc,
  created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES (@Id, @T, @B, @P, @O, @Price, @From, @To, @Now, @U, @Now, @U, false);";
            await _uow.Connection.ExecuteAsync(new CommandDefinition(ins, parameters, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        }
        else
        {
            const string upd = @"
UPDATE branch_price_overrides
SET price = @Price, valid_from_utc = @From, valid_to_utc = @To, updated_at_utc = @Now, updated_by = @U
WHERE id = @Id;";
            await _uow.Connection.ExecuteAsync(new CommandDefinition(upd, parameters, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        }
        // Runs after the write, so the JSON snapshot read back reflects the new price and validity
        // window.
        await EnqueueAsync("branch_price_overrides", id, existing is null ? "insert" : "update", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Soft delete: the row is flagged rather than removed, and RETURNING gives back its id. No
    /// matching live row yields null, so the method returns false and nothing is enqueued.
    /// </summary>
    public async Task<bool> DeletePriceOverrideAsync(Guid branchId, Guid productId, Guid? modifierOptionId, Guid? userId, CancellationToken ct = default)
    {
        const string sql = @"
UPDATE branch_price_overrides SET is_deleted = true, updated_at_utc = @Now, updated_by = @U
WHERE tenant_id = @T AND branch_id = @B AND product_id = @P
  AND COALESCE(modifier_option_id, @None) = COALESCE(@O, @None) AND is_deleted = false
RETURNING id;";
        var id = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(sql,
            new { T = _tenant.TenantId, B = branchId, P = productId, O = modifierOptionId, None = NoOption, Now = _clock.UtcNow, U = userId },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        if (id is null)
            return false;
        await EnqueueAsync("branch_price_overrides", id.Value, "delete", ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// With no existing row, a request to open the product returns without writing or enqueueing,
    /// and a request to close it inserts a row. An existing row is updated in place in either
    /// direction, so reopening keeps the row with is_closed = false.
    /// </summary>
    public async Task SetClosedAsync(Guid branchId, Guid productId, bool closed, Guid? userId, CancellationToken ct = default)
    {
        var now = _clock.UtcNow;
        const string findSql = @"
SELECT id FROM branch_product_availability
WHERE tenant_id = @T AND branch_id = @B AND product_id = @P AND is_deleted = false
LIMIT 1 FOR UPDATE;";
        var existing = await _uow.Connection.QuerySingleOrDefaultAsync<Guid?>(new CommandDefinition(findSql,
            new { T = _tenant.TenantId, B = branchId, P = productId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // The id is generated before the early return so one variable serves both the insert and
        // the outbox call.
        var id = existing ?? Guid.NewGuid();
        if (existing is null)
        {
            if (!closed)
                return; // clearing a non-existent row is a no-op.
            const string ins = @"
INSERT INTO branch_product_availability
 (id, tenant_id, branch_id, product_id, is_closed, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES (@Id, @T, @B, @P, @Closed, @Now, @U, @Now, @U, false);";
            await _uow.Connection.ExecuteAsync(new CommandDefinition(ins,
                new { Id = id, T = _tenant.TenantId, B = branchId, P = productId, Closed = closed, Now = now, U = userId },
                transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        }
        else
        {
            const string upd = @"UPDATE branch_product_availability SET is_closed = @Closed, updated_at_utc = @Now, updated_by = @U WHERE id = @Id;";
            await _uow.Connection.ExecuteAsync(new CommandDefinition(upd, new { Id = id, Closed = closed, Now = now, U = userId },
                transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        }
        await EnqueueAsync("branch_product_availability", id, existing is null ? "insert" : "update", ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<(Guid ParentId, Guid OptionId), decimal>> GetOptionDeltaOverridesAsync(
        Guid branchId, IReadOnlyCollection<Guid> productIds, DateTime atUtc, CancellationToken ct = default)
    {
        // Skips the database round trip; an empty ANY() would match nothing anyway.
        if (productIds.Count == 0)
            return new Dictionary<(Guid, Guid), decimal>();

        // Only option-level overrides valid at atUtc (valid_from <= at < valid_to) are considered.
        // DISTINCT ON, together with valid_from_utc DESC, keeps the latest-starting one per
        // product and option pair. For example, open-ended overrides starting at 09:00 and 12:00,
        // queried at 13:00, yield the 12:00 price.
        const string sql = @"
SELECT DISTINCT ON (product_id, modifier_option_id) product_id, modifier_option_id, price
FROM branch_price_overrides
WHERE tenant_id = @T AND branch_id = @B AND product_id = ANY(@Ids) AND modifier_option_id IS NOT NULL AND is_deleted = false
  AND valid_from_utc <= @At AND (valid_to_utc IS NULL OR valid_to_utc > @At)
ORDER BY product_id, modifier_option_id, valid_from_utc DESC;";
        var rows = await _uow.Connection.QueryAsync<(Guid ProductId, Guid OptionId, decimal Price)>(new CommandDefinition(sql,
            new { T = _tenant.TenantId, B = branchId, Ids = productIds.ToArray(), At = atUtc },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The ParentId half of the key is the product id.
        return rows.ToDictionary(r => (r.ProductId, r.OptionId), r => r.Price);
    }

    /// <summary>
    /// The table name is spliced into the SQL text, so the callers pass only the two literal table
    /// names. For a delete, the soft-deleted row is still present and its flagged state is what
    /// gets serialized.
    /// </summary>
    private async Task EnqueueAsync(string table, Guid id, string operation, CancellationToken ct)
    {
        var json = await _uow.Connection.ExecuteScalarAsync<string?>(new CommandDefinition(
            $"SELECT to_jsonb(x)::text FROM {table} x WHERE id = @Id;", new { Id = id },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await _outbox.EnqueueAsync(table, id, operation, json, ct).ConfigureAwait(false);
    }
}
