/*
 * Reads and writes the current tenant's web menu settings row through Dapper, on the unit of
 * work's connection and transaction. Every statement filters by the tenant id from ITenantContext
 * and skips soft-deleted rows, so callers never pass a tenant. Settings edits, publish-status
 * updates and logo changes are separate statements, each with its own columns. last_status and
 * last_error are written by both settings and status updates, and updated_at_utc and updated_by
 * are written by both settings and logo changes. Insert and the two update methods copy the
 * row_version the database returns back into the passed row.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Tenant-scoped access to the single <c>web_menu_settings</c> row and its logo.
/// </summary>
internal sealed class WebMenuSettingsRepository : IWebMenuSettingsRepository
{
    /// <summary>
    /// The aliases match the row's property names so Dapper can map them. The logo bytes are never
    /// selected here; HasLogo is computed in SQL as logo IS NOT NULL.
    /// </summary>
    private const string Columns = @"
id AS Id, branch_id AS BranchId, enabled AS Enabled, slug AS Slug, show_prices AS ShowPrices,
appearance_mode AS AppearanceMode, appearance_design_id AS AppearanceDesignId, appearance_preset AS AppearancePreset,
appearance_accent AS AppearanceAccent, appearance_gradient AS AppearanceGradient,
welcome_text AS WelcomeText, footer_note AS FooterNote, (logo IS NOT NULL) AS HasLogo, logo_version AS LogoVersion,
guest_orders_enabled AS GuestOrdersEnabled, guest_calls_enabled AS GuestCallsEnabled,
last_published_at_utc AS LastPublishedAtUtc, last_published_slug AS LastPublishedSlug, last_published_hash AS LastPublishedHash,
last_attempt_at_utc AS LastAttemptAtUtc, last_status AS LastStatus, last_error AS LastError,
created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy,
row_version AS RowVersion";

    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    public WebMenuSettingsRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    public Task<WebMenuSettingsRow?> GetAsync(CancellationToken ct = default)
    {
        // Returns null when the tenant has no live row. LIMIT 1 stops QuerySingleOrDefault from
        // throwing if more than one row matches.
        const string sql = @"SELECT " + Columns + @" FROM web_menu_settings WHERE tenant_id = @TenantId AND is_deleted = false LIMIT 1;";
        return _uow.Connection.QuerySingleOrDefaultAsync<WebMenuSettingsRow>(
            new CommandDefinition(sql, new { TenantId = _tenant.TenantId }, transaction: _uow.Transaction, cancellationToken: ct));
    }

    public async Task InsertAsync(WebMenuSettingsRow row, CancellationToken ct = default)
    {
        // The tenant comes from the context, not from the row. row_version starts at 0, is_deleted
        // at false, and the logo columns are not set by this insert.
        const string sql = @"
INSERT INTO web_menu_settings
  (id, tenant_id, branch_id, enabled, slug, show_prices,
   appearance_mode, appearance_design_id, appearance_preset, appearance_accent, appearance_gradient, welcome_text, footer_note, guest_orders_enabled, guest_calls_enabled, last_published_at_utc, last_published_slug, last_published_hash,
   last_attempt_at_utc, last_status, last_error, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @Enabled, @Slug, @ShowPrices,
   @AppearanceMode, @AppearanceDesignId, @AppearancePreset, @AppearanceAccent, @AppearanceGradient, @WelcomeText, @FooterNote, @GuestOrdersEnabled, @GuestCallsEnabled, @LastPublishedAtUtc, @LastPublishedSlug, @LastPublishedHash,
   @LastAttemptAtUtc, @LastStatus, @LastError, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
RETURNING row_version;";
        // RETURNING hands back the stored row_version, so the in-memory row matches the database
        // after the insert.
        row.RowVersion = await _uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, new
            {
                row.Id,
                _tenant.TenantId,
                row.BranchId,
                row.Enabled,
                row.Slug,
                row.ShowPrices,
                row.AppearanceMode,
                row.AppearanceDesignId,
                row.AppearancePreset,
                row.AppearanceAccent,
                row.AppearanceGradient,
                row.WelcomeText,
                row.FooterNote,
                row.GuestOrdersEnabled,
                row.GuestCallsEnabled,
                row.LastPublishedAtUtc,
                row.LastPublishedSlug,
                row.LastPublishedHash,
                row.LastAttemptAtUtc,
                row.LastStatus,
                row.LastError,
                row.CreatedAtUtc,
                row.CreatedBy,
                row.UpdatedAtUtc,
                row.UpdatedBy,
            }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task UpdateSettingsAsync(WebMenuSettingsRow row, CancellationToken ct = default)
    {
        // Publish-result fields, the logo and the created_* columns are left untouched. The
        // statement doesn't assign row_version itself, so the value it returns is whatever the row
        // holds after this update.
        const string sql = @"
UPDATE web_menu_settings SET
  branch_id = @BranchId, enabled = @Enabled, slug = @Slug, show_prices = @ShowPrices,
  appearance_mode = @AppearanceMode, appearance_design_id = @AppearanceDesignId, appearance_preset = @AppearancePreset,
  appearance_accent = @AppearanceAccent, appearance_gradient = @AppearanceGradient,
  welcome_text = @WelcomeText, footer_note = @FooterNote,
  guest_orders_enabled = @GuestOrdersEnabled, guest_calls_enabled = @GuestCallsEnabled,
  last_status = @LastStatus, last_error = @LastError, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING row_version;";
        // QuerySingleAsync throws when no row matches, as with a wrong id, another tenant's id or
        // a soft-deleted row. A missing row therefore surfaces as an exception rather than a
        // silent no-op.
        row.RowVersion = await _uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, new
            {
                row.Id,
                _tenant.TenantId,
                row.BranchId,
                row.Enabled,
                row.Slug,
                row.ShowPrices,
                row.AppearanceMode,
                row.AppearanceDesignId,
                row.AppearancePreset,
                row.AppearanceAccent,
                row.AppearanceGradient,
                row.WelcomeText,
                row.FooterNote,
                row.GuestOrdersEnabled,
                row.GuestCallsEnabled,
                row.LastStatus,
                row.LastError,
                row.UpdatedAtUtc,
                row.UpdatedBy,
            }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task UpdateStatusAsync(WebMenuSettingsRow row, CancellationToken ct = default)
    {
        // Only publish-attempt bookkeeping is written here; the settings columns and the updated_*
        // audit columns stay as they were.
        const string sql = @"
UPDATE web_menu_settings SET
  last_published_at_utc = @LastPublishedAtUtc, last_published_slug = @LastPublishedSlug, last_published_hash = @LastPublishedHash,
  last_attempt_at_utc = @LastAttemptAtUtc, last_status = @LastStatus, last_error = @LastError
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING row_version;";
        // As with settings updates, a call that matches no row throws.
        row.RowVersion = await _uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, new
            {
                row.Id,
                _tenant.TenantId,
                row.LastPublishedAtUtc,
                row.LastPublishedSlug,
                row.LastPublishedHash,
                row.LastAttemptAtUtc,
                row.LastStatus,
                row.LastError,
            }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<bool> SetLogoAsync(byte[] data, string contentType, Guid? userId, CancellationToken ct = default)
    {
        // There is no id filter, so every live row of the tenant gets the logo. logo_version is
        // incremented, for example from 3 to 4, and the timestamp comes from the database clock in
        // UTC rather than from the caller.
        const string sql = @"
UPDATE web_menu_settings SET logo = @Data, logo_content_type = @ContentType, logo_version = logo_version + 1,
  updated_by = @UserId, updated_at_utc = (now() AT TIME ZONE 'utc')
WHERE tenant_id = @TenantId AND is_deleted = false;";
        var affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { Data = data, ContentType = contentType, UserId = userId, _tenant.TenantId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // False means the tenant has no live settings row, so the logo was not stored.
        return affected > 0;
    }

    public async Task<bool> ClearLogoAsync(Guid? userId, CancellationToken ct = default)
    {
        // Clearing still increments logo_version, the same way setting a logo does.
        const string sql = @"
UPDATE web_menu_settings SET logo = NULL, logo_content_type = NULL, logo_version = logo_version + 1,
  updated_by = @UserId, updated_at_utc = (now() AT TIME ZONE 'utc')
WHERE tenant_id = @TenantId AND is_deleted = false;";
        var affected = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { UserId = userId, _tenant.TenantId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return affected > 0;
    }

    public async Task<QrMenuLogo?> GetLogoAsync(CancellationToken ct = default)
    {
        // Rows without a logo are filtered out in SQL. Null is returned both when no settings row
        // exists and when that row has no logo.
        const string sql = @"
SELECT logo AS Logo, logo_content_type AS ContentType, logo_version AS Version
FROM web_menu_settings WHERE tenant_id = @TenantId AND is_deleted = false AND logo IS NOT NULL LIMIT 1;";
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<LogoRow>(
            new CommandDefinition(sql, new { _tenant.TenantId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : new QrMenuLogo(row.Logo, row.ContentType, row.Version);
    }

    /// <summary>
    /// Private mapping target for the logo query. Its initializers give the non-nullable properties
    /// values before Dapper fills them.
    /// </summary>
    private sealed class LogoRow
    {
        public byte[] Logo { get; set; } = Array.Empty<byte>();
        public string ContentType { get; set; } = "";
        public int Version { get; set; }
    }
}
