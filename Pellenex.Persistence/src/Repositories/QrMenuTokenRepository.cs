/*
 * Reads and writes QR menu token rows with Dapper on the unit of work's connection and
 * transaction, so each call joins whatever transaction the caller has open. Every query and the
 * revoke update filter by the tenant id from the tenant context, and lookups skip soft-deleted
 * rows. Insert stamps id, tenant, timestamps and row version before writing, while the hash lookup
 * returns only unrevoked tokens.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Single-row persistence for <see cref="QrMenuToken"/>. Dapper only — no
/// EF Core.
/// </summary>
internal sealed class QrMenuTokenRepository : IQrMenuTokenRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    /// <summary>
    /// Shared by every SELECT below so they all return the same column set.
    /// </summary>
    private const string Columns =
        @"id, tenant_id, branch_id, table_id, token_hash, label, revoked_at_utc, revoked_by,
       created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted";

    public QrMenuTokenRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
    }

    public async Task InsertAsync(QrMenuToken token, CancellationToken ct = default)
    {
        if (token.Id == Guid.Empty)
        {
            token.Id = Guid.NewGuid();
        }

        // The tenant is always overwritten from the context, whatever the caller put on the token.
        token.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        // A creation time set by the caller is kept; only the default DateTime value is replaced
        // with now.
        if (token.CreatedAtUtc == default)
        {
            token.CreatedAtUtc = now;
        }

        token.UpdatedAtUtc = now;
        token.RowVersion = 0;

        const string sql = @"
INSERT INTO qr_menu_tokens
 (id, tenant_id, branch_id, table_id, token_hash, label, revoked_at_utc, revoked_by,
  created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
 (@Id, @TenantId, @BranchId, @TableId, @TokenHash, @Label, @RevokedAtUtc, @RevokedBy,
  @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);";

        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, token, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<QrMenuToken>> ListByBranchAsync(Guid branchId, CancellationToken ct = default)
    {
        const string sql = @"SELECT " + Columns + @" FROM qr_menu_tokens
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
ORDER BY (revoked_at_utc IS NULL) DESC, created_at_utc DESC, id;";

        var rows = await _uow.Connection.QueryAsync<QrMenuToken>(
            new CommandDefinition(sql, new { TenantId = _tenant.TenantId, BranchId = branchId },
                _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    public Task<QrMenuToken?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = @"SELECT " + Columns +
            @" FROM qr_menu_tokens WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false LIMIT 1;";

        // Returns null when no row matches; LIMIT 1 keeps the result to at most one row.
        return _uow.Connection.QuerySingleOrDefaultAsync<QrMenuToken>(
            new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId },
                _uow.Transaction, cancellationToken: ct));
    }

    public Task<QrMenuToken?> FindActiveByHashAsync(string tokenHash, CancellationToken ct = default)
    {
        // Revoked or deleted rows with the same hash give null, so only a live token is found.
        const string sql = @"SELECT " + Columns + @" FROM qr_menu_tokens
WHERE token_hash = @Hash AND tenant_id = @TenantId AND is_deleted = false AND revoked_at_utc IS NULL LIMIT 1;";

        return _uow.Connection.QuerySingleOrDefaultAsync<QrMenuToken>(
            new CommandDefinition(sql, new { Hash = tokenHash, TenantId = _tenant.TenantId },
                _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Updates only when id, tenant and branch match and the token is not yet revoked, using the
    /// caller's nowUtc rather than the clock; revoking the same token twice updates 0 rows the
    /// second time and returns false.
    /// </summary>
    public async Task<bool> RevokeAsync(Guid id, Guid branchId, Guid? revokedBy, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql = @"
UPDATE qr_menu_tokens
SET revoked_at_utc = @Now, revoked_by = @By, updated_at_utc = @Now, updated_by = @By
WHERE id = @Id AND tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false AND revoked_at_utc IS NULL;";

        var n = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql,
                new { Id = id, TenantId = _tenant.TenantId, BranchId = branchId, By = revokedBy, Now = nowUtc },
                _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return n > 0;
    }
}
