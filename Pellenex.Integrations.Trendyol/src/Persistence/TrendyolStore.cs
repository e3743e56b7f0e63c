/*
 * Reads and writes per-branch Trendyol settings rows with Dapper. Every query filters on the
 * current tenant and skips soft-deleted rows. Every command runs on the unit of work's connection
 * and joins its current transaction. Credentials are stored protected: GetSettingsAsync unprotects
 * them with a protector the caller supplies, while UpsertSettingsAsync writes whatever stored
 * values it is given. Polling state (watermark, last poll time, last error) lives in the same row
 * and is updated separately through UpdatePollStateAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Trendyol.Orders;
using Pellenex.Integrations.Trendyol.Settings;
using Dapper;

namespace Pellenex.Integrations.Trendyol.Persistence;

/// <summary>
/// Ham Dapper okuma/yazmaları.
/// </summary>
public sealed class TrendyolStore
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    // `SELECT *` YOK: kolonlar satır modeline açıkça eşlenir.
    private const string Columns = "id AS Id, branch_id AS BranchId, enabled AS Enabled, environment AS Environment, supplier_id AS SupplierId, api_key AS ApiKey, api_secret AS ApiSecret, executor_email AS ExecutorEmail, default_preparation_minutes AS DefaultPreparationMinutes, own_courier AS OwnCourier, poll_watermark_ms AS PollWatermarkMs, last_poll_at_utc AS LastPollAtUtc, last_error AS LastError";

    public TrendyolStore(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    /// <summary>
    /// Attaches _uow.Transaction so each statement enlists in whatever transaction the unit of work
    /// currently holds, and forwards the cancellation token.
    /// </summary>
    private CommandDefinition Cmd(string sql, object? p = null, CancellationToken ct = default)
        => new(sql, p, _uow.Transaction, cancellationToken: ct);

    public async Task<TrendyolSettings?> GetSettingsAsync(Guid branchId, ISecretProtector protector, CancellationToken ct = default)
    {
        // LIMIT 1 with QuerySingleOrDefaultAsync yields null when the branch has no live settings
        // row for this tenant.
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<SettingsRow>(Cmd(
            $"SELECT {Columns} FROM trendyol_settings WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false LIMIT 1;",
            new { T = _tenant.TenantId, B = branchId }, ct)).ConfigureAwait(false);
        // Null ApiKey or ApiSecret columns are passed to the protector as empty strings. Values
        // are unprotected only here, after the row is read.
        return row is null ? null : new TrendyolSettings
        {
            Id = row.Id,
            BranchId = row.BranchId,
            Enabled = row.Enabled,
            Environment = row.Environment,
            SupplierId = row.SupplierId,
            ApiKey = protector.Unprotect(row.ApiKey ?? ""),
            ApiSecret = protector.Unprotect(row.ApiSecret ?? ""),
            ExecutorEmail = row.ExecutorEmail,
            DefaultPreparationMinutes = row.DefaultPreparationMinutes,
            OwnCourier = row.OwnCourier,
            PollWatermarkMs = row.PollWatermarkMs,
            LastPollAtUtc = row.LastPollAtUtc,
            LastError = row.LastError,
        };
    }

    /// <summary>
    /// apiKeyStored and apiSecretStored go straight into api_key and api_secret; this method does
    /// not protect them. A Guid.Empty Id gets a fresh Guid, which is used only if a new row is
    /// inserted.
    /// </summary>
    public async Task UpsertSettingsAsync(TrendyolSettings s, string? apiKeyStored, string? apiSecretStored, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        // The conflict target allows one live row per tenant and branch. On update the id,
        // created_* and row_version are left as they are. poll_watermark_ms resets to 0 only when
        // supplier_id or environment changes; IS DISTINCT FROM also counts a null-to-value change.
        // Example: switching supplier "A" to "B" sets it to 0, while saving with the same supplier
        // and environment keeps the stored watermark.
        await _uow.Connection.ExecuteAsync(Cmd(@"
INSERT INTO trendyol_settings
  (id, tenant_id, branch_id, enabled, environment, supplier_id, api_key, api_secret, executor_email, default_preparation_minutes,
   own_courier, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES (@Id, @T, @B, @Enabled, @Environment, @SupplierId, @Key, @Secret, @Email, @Prep, @Own, @Now, @User, @Now, @User, 0, false)
ON CONFLICT (tenant_id, branch_id) WHERE is_deleted = false
DO UPDATE SET enabled = EXCLUDED.enabled, api_key = EXCLUDED.api_key, api_secret = EXCLUDED.api_secret,
   executor_email = EXCLUDED.executor_email, default_preparation_minutes = EXCLUDED.default_preparation_minutes,
   own_courier = EXCLUDED.own_courier, updated_at_utc = @Now, updated_by = @User,
   poll_watermark_ms = CASE WHEN trendyol_settings.supplier_id IS DISTINCT FROM EXCLUDED.supplier_id
                              OR trendyol_settings.environment IS DISTINCT FROM EXCLUDED.environment
                            THEN 0 ELSE trendyol_settings.poll_watermark_ms END,
   environment = EXCLUDED.environment, supplier_id = EXCLUDED.supplier_id;",
            new
            {
                Id = s.Id == Guid.Empty ? Guid.NewGuid() : s.Id,
                T = _tenant.TenantId,
                B = s.BranchId,
                s.Enabled,
                s.Environment,
                s.SupplierId,
                Key = apiKeyStored,
                Secret = apiSecretStored,
                Email = s.ExecutorEmail,
                Prep = s.DefaultPreparationMinutes,
                Own = s.OwnCourier,
                Now = nowUtc,
                User = userId,
            }, ct)).ConfigureAwait(false);
    }

    /// <summary>Aynı tenant'ta başka işletme aynı supplierId'yi kullanıyor mu?</summary>
    public async Task<bool> SupplierUsedByOtherBranchAsync(string supplierId, Guid branchId, CancellationToken ct = default)
        => await _uow.Connection.ExecuteScalarAsync<int>(Cmd(@"
SELECT COUNT(*) FROM trendyol_settings WHERE tenant_id = @T AND supplier_id = @S AND branch_id <> @B AND is_deleted = false;",
            new { T = _tenant.TenantId, S = supplierId, B = branchId }, ct)).ConfigureAwait(false) > 0;

    /// <summary>
    /// Returns only branches whose live settings row has enabled = true. AsList materializes the
    /// result before the reader is released.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListEnabledBranchesAsync(CancellationToken ct = default)
        => (await _uow.Connection.QueryAsync<Guid>(Cmd(
            "SELECT branch_id FROM trendyol_settings WHERE tenant_id = @T AND is_deleted = false AND enabled = true;",
            new { T = _tenant.TenantId }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// COALESCE keeps the stored watermark when watermarkMs is null, but last_poll_at_utc and
    /// last_error are always overwritten. Passing error = null clears a previous error. Example:
    /// (null, now, "timeout") records the failure without moving the watermark.
    /// </summary>
    public Task UpdatePollStateAsync(Guid branchId, long? watermarkMs, DateTime nowUtc, string? error, CancellationToken ct = default)
        => _uow.Connection.ExecuteAsync(Cmd(@"
UPDATE trendyol_settings SET poll_watermark_ms = COALESCE(@Mark, poll_watermark_ms), last_poll_at_utc = @Now, last_error = @Error
WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false;",
            new { T = _tenant.TenantId, B = branchId, Mark = watermarkMs, Now = nowUtc, Error = error }, ct));

    /// <summary>
    /// Private row shape whose property names match the aliases in Columns. It holds the
    /// still-protected credentials before GetSettingsAsync converts them.
    /// </summary>
    private sealed class SettingsRow
    {
        public Guid Id { get; set; }
        public Guid BranchId { get; set; }
        public bool Enabled { get; set; }
        public string Environment { get; set; } = "prod";
        public string SupplierId { get; set; } = "";
        public string? ApiKey { get; set; }
        public string? ApiSecret { get; set; }
        public string ExecutorEmail { get; set; } = "";
        public int DefaultPreparationMinutes { get; set; }
        public bool OwnCourier { get; set; }
        /// <summary>
        /// Watermark in Unix milliseconds, as a long.
        /// </summary>
        public long PollWatermarkMs { get; set; }
        public DateTime? LastPollAtUtc { get; set; }
        public string? LastError { get; set; }
    }
}
