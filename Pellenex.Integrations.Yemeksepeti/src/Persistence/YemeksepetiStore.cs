/*
 * Stores each branch's integration settings for the current tenant in the yemeksepeti_settings
 * table through Dapper. Every statement runs on the unit of work's connection and current
 * transaction. Reads decrypt the relay key with the protector the caller passes in. Writes take a
 * key string that the caller has already put in stored form. The same row also holds the polling
 * cursor (last_seq), the last poll time and error, and a failure counter per event, which separate
 * methods update. Each read and update filters on tenant id and non-deleted rows.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Yemeksepeti.Settings;
using Dapper;

namespace Pellenex.Integrations.Yemeksepeti.Persistence;

/// <summary>Entegrasyon ayarları kalıcılığı. Relay anahtarı şifrelenmiş olarak tutulur.</summary>
public sealed class YemeksepetiStore
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    /// <summary>
    /// Each alias matches a SettingsRow property name, so Dapper maps the columns by name. fail_seq
    /// and fail_count are not selected, so they never reach YemeksepetiSettings.
    /// </summary>
    private const string SettingsColumns =
        "id AS Id, branch_id AS BranchId, enabled AS Enabled, relay_url AS RelayUrl, relay_key AS RelayKey, timeout_sn AS TimeoutSn, prep_minutes AS PrepMinutes," +
        " last_seq AS LastSeq, last_poll_utc AS LastPollUtc, last_error AS LastError";

    public YemeksepetiStore(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    /// <summary>
    /// Passes the unit of work's current transaction to every command, so these statements commit
    /// or roll back together with the caller's other work.
    /// </summary>
    private CommandDefinition Cmd(string sql, object? p = null, CancellationToken ct = default) =>
        new(sql, p, _uow.Transaction, cancellationToken: ct);

    /// <summary>
    /// Returns null when the branch has no live row. The stored key is unprotected here, so callers
    /// receive the plaintext key in RelayKey.
    /// </summary>
    public async Task<YemeksepetiSettings?> GetSettingsAsync(Guid branchId, ISecretProtector protector, CancellationToken ct = default)
    {
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<SettingsRow>(Cmd(
            "SELECT " + SettingsColumns + " FROM yemeksepeti_settings WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false LIMIT 1;",
            new { T = _tenant.TenantId, B = branchId }, ct)).ConfigureAwait(false);
        return row is null ? null : new YemeksepetiSettings
        {
            Id = row.Id, BranchId = row.BranchId, Enabled = row.Enabled, RelayUrl = row.RelayUrl,
            RelayKey = protector.Unprotect(row.RelayKey), TimeoutSn = row.TimeoutSn, PrepMinutes = row.PrepMinutes, LastSeq = row.LastSeq,
            LastPollUtc = row.LastPollUtc, LastError = row.LastError,
        };
    }

    /// <summary>
    /// relayKeyStored is written exactly as given, so it must already be protected. An empty Id
    /// gets a fresh Guid, which only matters on insert, because a conflict keeps the existing id,
    /// created_* and row_version.
    /// </summary>
    public async Task UpsertSettingsAsync(YemeksepetiSettings s, string relayKeyStored, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        // The conflict target is the non-deleted row for (tenant_id, branch_id). The CASE
        // expressions read the row's old relay_url. For example, a change from URL A to URL B
        // resets last_seq, fail_seq and fail_count to 0, while keeping URL A leaves them
        // unchanged. IS DISTINCT FROM also treats a NULL-to-value change as a change.
        await _uow.Connection.ExecuteAsync(Cmd(@"
INSERT INTO yemeksepeti_settings
  (id, tenant_id, branch_id, enabled, relay_url, relay_key, timeout_sn, prep_minutes,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES (@Id, @T, @B, @Enabled, @RelayUrl, @Key, @TimeoutSn, @PrepMinutes, @Now, @User, @Now, @User, 0, false)
ON CONFLICT (tenant_id, branch_id) WHERE is_deleted = false
DO UPDATE SET enabled = EXCLUDED.enabled, relay_key = EXCLUDED.relay_key,
   timeout_sn = EXCLUDED.timeout_sn, prep_minutes = EXCLUDED.prep_minutes, updated_at_utc = @Now, updated_by = @User,
   -- Relay adresi değişti: yeni relay'in seq sayacı farklıdır, eski imleç olayları atlatır; imleç ve hata sayacı sıfırlanır.
   last_seq = CASE WHEN yemeksepeti_settings.relay_url IS DISTINCT FROM EXCLUDED.relay_url THEN 0 ELSE yemeksepeti_settings.last_seq END,
   fail_seq = CASE WHEN yemeksepeti_settings.relay_url IS DISTINCT FROM EXCLUDED.relay_url THEN 0 ELSE yemeksepeti_settings.fail_seq END,
   fail_count = CASE WHEN yemeksepeti_settings.relay_url IS DISTINCT FROM EXCLUDED.relay_url THEN 0 ELSE yemeksepeti_settings.fail_count END,
   relay_url = EXCLUDED.relay_url;", new
        {
            Id = s.Id == Guid.Empty ? Guid.NewGuid() : s.Id, T = _tenant.TenantId, B = s.BranchId,
            s.Enabled, s.RelayUrl, Key = relayKeyStored, s.TimeoutSn, s.PrepMinutes, Now = nowUtc, User = userId,
        }, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists the branch ids that currently have polling enabled for this tenant.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListEnabledBranchesAsync(CancellationToken ct = default)
    {
        var rows = await _uow.Connection.QueryAsync<Guid>(Cmd(
            "SELECT branch_id FROM yemeksepeti_settings WHERE tenant_id = @T AND is_deleted = false AND enabled = true;",
            new { T = _tenant.TenantId }, ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// A null lastSeq keeps the stored cursor through COALESCE. last_poll_utc and last_error are
    /// always overwritten, so passing a null error clears the previous one.
    /// </summary>
    public Task UpdatePollStateAsync(Guid branchId, long? lastSeq, DateTime nowUtc, string? error, CancellationToken ct = default) =>
        _uow.Connection.ExecuteAsync(Cmd(
            "UPDATE yemeksepeti_settings SET last_seq = COALESCE(@Seq, last_seq), last_poll_utc = @Now, last_error = @Error " +
            "WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false;",
            new { Seq = lastSeq, Now = nowUtc, Error = error, T = _tenant.TenantId, B = branchId }, ct));

    /// <summary>
    /// Counts repeated failures of the same event. The CASE compares against the old fail_seq,
    /// because SET expressions see the pre-update row. For example, failures on seq 42, 42, 43
    /// return 1, 2, 1. If no row matches, RETURNING yields nothing and the scalar comes back as 0.
    /// </summary>
    public async Task<int> RegisterEventFailureAsync(Guid branchId, long seq, DateTime nowUtc, CancellationToken ct = default)
    {
        return await _uow.Connection.ExecuteScalarAsync<int>(Cmd(
            @"UPDATE yemeksepeti_settings SET fail_count = CASE WHEN fail_seq = @Seq THEN fail_count + 1 ELSE 1 END, fail_seq = @Seq, updated_at_utc = @Now
WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false
RETURNING fail_count;", new { T = _tenant.TenantId, B = branchId, Seq = seq, Now = nowUtc }, ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Dapper target for SettingsColumns. RelayKey holds the protected form until GetSettingsAsync
    /// unprotects it.
    /// </summary>
    private sealed class SettingsRow
    {
        public Guid Id { get; set; }
        public Guid BranchId { get; set; }
        public bool Enabled { get; set; }
        public string RelayUrl { get; set; } = "";
        public string RelayKey { get; set; } = "";
        public int TimeoutSn { get; set; }
        public int PrepMinutes { get; set; }
        public long LastSeq { get; set; }
        public DateTime? LastPollUtc { get; set; }
        public string? LastError { get; set; }
    }
}
