/*
 * Stores per-tenant currency rates in currency_rates through Dapper, on the shared unit of work's
 * connection and transaction. Reads return only the current tenant's rows that are not
 * soft-deleted. Both insert and update go through one upsert keyed on tenant and code, so each
 * tenant has at most one row per code.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class CurrencyRateRepository : DapperRepositoryBase<CurrencyRate>, ICurrencyRateRepository
{
    /// <summary>
    /// Supplies the timestamps that InsertAsync stamps on the entity.
    /// </summary>
    private readonly IClock _clock;

    public CurrencyRateRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _clock = clock;
    }

    protected override string TableName => "currency_rates";

    /// <summary>
    /// Returns all of the tenant's live rates, sorted by code. The list is empty when there are
    /// none.
    /// </summary>
    public override async Task<IReadOnlyList<CurrencyRate>> ListAsync(CancellationToken ct = default)
    {
        const string sql = @"
SELECT * FROM currency_rates
WHERE tenant_id = @TenantId AND is_deleted = false
ORDER BY code;";
        var rows = await Uow.Connection.QueryAsync<CurrencyRate>(
            new CommandDefinition(sql, new { TenantId = Tenant.TenantId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Yields null when the tenant has no live row with this code.
    /// </summary>
    public Task<CurrencyRate?> GetByCodeAsync(string code, CancellationToken ct = default)
    {
        const string sql = @"
SELECT * FROM currency_rates
WHERE tenant_id = @TenantId AND code = @Code AND is_deleted = false
LIMIT 1;";
        return Uow.Connection.QuerySingleOrDefaultAsync<CurrencyRate>(
            new CommandDefinition(sql, new { TenantId = Tenant.TenantId, Code = code }, Uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Fills in an id if it is empty and always overwrites the tenant with the current one. It sets
    /// UpdatedAtUtc to now but keeps any CreatedAtUtc the caller already set. If a row with the
    /// same tenant and code exists, even a soft-deleted one, that row is overwritten and undeleted
    /// instead. It then keeps its own id, created_at_utc and created_by, so entity.Id need not
    /// match the stored id afterwards.
    /// </summary>
    public override async Task InsertAsync(CurrencyRate entity, CancellationToken ct = default)
    {
        if (entity.Id == Guid.Empty)
            entity.Id = Guid.NewGuid();
        entity.TenantId = Tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        entity.UpdatedAtUtc = now;

        // Upsert — (tenant_id, code) başına tek satır.
        const string sql = @"
INSERT INTO currency_rates
  (id, tenant_id, code, rate_to_try, is_active, created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @Code, @RateToTry, @IsActive, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, false)
ON CONFLICT (tenant_id, code) DO UPDATE SET
  rate_to_try = EXCLUDED.rate_to_try, is_active = EXCLUDED.is_active, is_deleted = false,
  updated_at_utc = EXCLUDED.updated_at_utc, updated_by = EXCLUDED.updated_by;";
        await Uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the same upsert as InsertAsync, so updating a code that has no row creates one.
    /// </summary>
    public override Task UpdateAsync(CurrencyRate entity, CancellationToken ct = default) => InsertAsync(entity, ct);
}
