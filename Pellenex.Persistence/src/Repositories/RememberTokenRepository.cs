/*
 * Reads and changes remember-token rows in the remember_tokens table through Dapper, keeping every
 * statement inside the current tenant by binding tenant_id from ITenantContext. Each command runs
 * on the unit of work's connection and transaction, so these calls join whatever transaction the
 * caller has open and commit or roll back with it. Rotation and revocation stamp revoked_at_utc
 * and keep the row, while DeleteAsync and DeleteStaleForUserAsync remove rows outright. Methods
 * that change data return the affected row count so callers can tell whether anything matched.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// The tenant is read on each call rather than stored, so one instance follows whatever tenant the
/// context reports at that moment.
/// </summary>
internal sealed class RememberTokenRepository(IUnitOfWork uow, ITenantContext tenant) : IRememberTokenRepository
{
    /// <summary>
    /// Aliases map snake_case columns onto RememberTokenRow properties for Dapper; tenant_id and
    /// is_deleted are not selected.
    /// </summary>
    private const string Columns = """

        id AS Id, user_id AS UserId, device_id AS DeviceId, token_hash AS TokenHash, pin_fingerprint AS PinFingerprint,
        last_used_at_utc AS LastUsedAtUtc, expires_at_utc AS ExpiresAtUtc, revoked_at_utc AS RevokedAtUtc,
        created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy,
        row_version AS RowVersion
        """;

    public async Task InsertAsync(RememberTokenRow row, CancellationToken ct = default)
    {
        // A new row is always stored unrevoked, undeleted and with row_version 0, whatever the
        // passed row holds; tenant_id comes from the context, not the row.
        const string sql = """
            INSERT INTO remember_tokens
              (id, tenant_id, user_id, device_id, token_hash, pin_fingerprint, last_used_at_utc, expires_at_utc, revoked_at_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @UserId, @DeviceId, @TokenHash, @PinFingerprint, @LastUsedAtUtc, @ExpiresAtUtc, NULL,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
            RETURNING row_version;
            """;
        // RETURNING hands back the stored row_version, which is written into the caller's row
        // object.
        row.RowVersion = await uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, new
            {
                row.Id,
                TenantId = tenant.TenantId,
                row.UserId,
                row.DeviceId,
                row.TokenHash,
                row.PinFingerprint,
                row.LastUsedAtUtc,
                row.ExpiresAtUtc,
                row.CreatedAtUtc,
                row.CreatedBy,
                row.UpdatedAtUtc,
                row.UpdatedBy,
            }, uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Only soft-deleted rows are filtered out, so revoked or expired tokens are still returned and
    /// the caller must check them; no match gives null, more than one match throws.
    /// </summary>
    public Task<RememberTokenRow?> GetByHashAsync(string tokenHash, CancellationToken ct = default)
        => uow.Connection.QuerySingleOrDefaultAsync<RememberTokenRow>(
            new CommandDefinition($"SELECT {Columns} FROM remember_tokens WHERE token_hash = @TokenHash AND tenant_id = @TenantId AND is_deleted = false;", new { TokenHash = tokenHash, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// This is a hard delete; a different tenant's id matches nothing and the call does nothing.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken ct = default)
        => uow.Connection.ExecuteAsync(
            new CommandDefinition("DELETE FROM remember_tokens WHERE id = @Id AND tenant_id = @TenantId;", new { Id = id, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// The IS NULL guard lets only the first caller revoke a token: it gets 1, and any later or
    /// concurrent call gets 0.
    /// </summary>
    public Task<int> MarkRotatedAsync(Guid id, DateTime nowUtc, CancellationToken ct = default)
        => uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                UPDATE remember_tokens SET revoked_at_utc = @Now, last_used_at_utc = @Now, updated_at_utc = @Now
                WHERE id = @Id AND tenant_id = @TenantId AND revoked_at_utc IS NULL;
                """, new { Id = id, Now = nowUtc, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct));

    public Task<int> DeleteStaleForUserAsync(Guid userId, DateTime nowUtc, CancellationToken ct = default)
        => uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                DELETE FROM remember_tokens
                WHERE user_id = @UserId AND tenant_id = @TenantId
                  AND (expires_at_utc < @Now - interval '7 days' OR revoked_at_utc < @Now - interval '30 days');
                """, new { UserId = userId, Now = nowUtc, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Tokens already revoked keep their original revoked_at_utc, and the count covers only newly
    /// revoked rows.
    /// </summary>
    public Task<int> RevokeForDeviceAsync(Guid userId, string deviceId, DateTime nowUtc, CancellationToken ct = default)
        => uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                UPDATE remember_tokens SET revoked_at_utc = @Now, updated_at_utc = @Now
                WHERE user_id = @UserId AND device_id = @DeviceId AND tenant_id = @TenantId AND revoked_at_utc IS NULL AND is_deleted = false;
                """, new { UserId = userId, DeviceId = deviceId, Now = nowUtc, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Same as the device variant but across all of the user's devices.
    /// </summary>
    public Task<int> RevokeAllForUserAsync(Guid userId, DateTime nowUtc, CancellationToken ct = default)
        => uow.Connection.ExecuteAsync(
            new CommandDefinition("""
                UPDATE remember_tokens SET revoked_at_utc = @Now, updated_at_utc = @Now
                WHERE user_id = @UserId AND tenant_id = @TenantId AND revoked_at_utc IS NULL AND is_deleted = false;
                """, new { UserId = userId, Now = nowUtc, TenantId = tenant.TenantId }, uow.Transaction, cancellationToken: ct));
}
