/*
 * Reads and upserts the single kiosk settings row per tenant, keyed by tenant_id, on the unit of
 * work's connection and transaction. The languages and category_ids columns travel as JSON text.
 * They are read through ::text casts and written through ::jsonb casts.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class KioskSettingsRepository : IKioskSettingsRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    public KioskSettingsRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    /// <summary>
    /// Returns null when the tenant has no settings row. Dapper's QuerySingleOrDefault throws if
    /// more than one row matches.
    /// </summary>
    public Task<KioskSettingsRow?> GetAsync(CancellationToken ct = default)
    {
        const string sql = """
            SELECT enabled AS Enabled, welcome_text AS WelcomeText, idle_seconds AS IdleSeconds,
                   languages::text AS LanguagesJson, category_ids::text AS CategoryIdsJson
            FROM kiosk_settings WHERE tenant_id = @T;
            """;
        return _uow.Connection.QuerySingleOrDefaultAsync<KioskSettingsRow>(
            new CommandDefinition(sql, new { T = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// ON CONFLICT (tenant_id) inserts the first row and overwrites it afterwards, which needs a
    /// unique key on tenant_id. JSON text that is not valid fails at the ::jsonb cast. The
    /// timestamp and user come from the caller, not from a clock.
    /// </summary>
    public async Task UpsertAsync(KioskSettingsRow row, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql = """
            INSERT INTO kiosk_settings (tenant_id, enabled, welcome_text, idle_seconds, languages, category_ids, updated_at_utc, updated_by)
            VALUES (@T, @Enabled, @WelcomeText, @IdleSeconds, @Languages::jsonb, @CategoryIds::jsonb, @Now, @UserId)
            ON CONFLICT (tenant_id) DO UPDATE SET enabled = @Enabled, welcome_text = @WelcomeText, idle_seconds = @IdleSeconds,
                languages = @Languages::jsonb, category_ids = @CategoryIds::jsonb, updated_at_utc = @Now, updated_by = @UserId;
            """;
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new
            {
                T = _tenant.TenantId, row.Enabled, row.WelcomeText, row.IdleSeconds,
                Languages = row.LanguagesJson, CategoryIds = row.CategoryIdsJson, Now = nowUtc, UserId = userId
            }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }
}
