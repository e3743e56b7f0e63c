/*
 * Keeps at most one live menu theme per tenant and branch in qr_menu_themes, with an optional logo
 * stored in the same row. Theme reads and the upsert return the row without the logo bytes and
 * expose only whether a logo exists and its version. The logo is written, cleared and read through
 * its own methods. Those methods only touch an existing live row, so a theme must be upserted
 * before a logo can be set. Unlike the purchasing repositories, it queues nothing in the outbox
 * and works on the unit of work directly.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class QrMenuThemeRepository : IQrMenuThemeRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    // Logonun kendisi asla satırla gönderilmez; bunun yerine varlığı + sürümü.
    private const string Columns =
        @"id, tenant_id, branch_id, preset, accent_color, background_color, font, layout, corners,
       welcome_text, footer_note, show_menu_version, logo_version, (logo IS NOT NULL) AS has_logo,
       created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted";

    public QrMenuThemeRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// LIMIT 1 keeps QuerySingleOrDefault from throwing if more than one live row matched. Null
    /// means the branch has no live theme.
    /// </summary>
    public Task<QrMenuTheme?> GetByBranchAsync(Guid branchId, CancellationToken ct = default)
        => _uow.Connection.QuerySingleOrDefaultAsync<QrMenuTheme>(new CommandDefinition(
            $"SELECT {Columns} FROM qr_menu_themes WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false LIMIT 1;",
            new { TenantId = _tenant.TenantId, BranchId = branchId },
            transaction: _uow.Transaction, cancellationToken: ct));

    public async Task<QrMenuTheme> UpsertAsync(QrMenuTheme theme, CancellationToken ct = default)
    {
        // Read once, so a newly inserted row gets identical created and updated times.
        var now = _clock.UtcNow;
        // logo/logo_version burada DEĞİŞMEZ — ayrı endpoint'lerle yönetilir.
        const string sql = @"
INSERT INTO qr_menu_themes
 (id, tenant_id, branch_id, preset, accent_color, background_color, font, layout, corners, welcome_text, footer_note,
  show_menu_version, logo_version, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
 (@Id, @TenantId, @BranchId, @Preset, @AccentColor, @BackgroundColor, @Font, @Layout, @Corners, @WelcomeText, @FooterNote,
  @ShowMenuVersion, 0, @Now, @By, @Now, @By, 0, false)
ON CONFLICT (tenant_id, branch_id) WHERE is_deleted = false DO UPDATE SET
  preset = EXCLUDED.preset, accent_color = EXCLUDED.accent_color, background_color = EXCLUDED.background_color,
  font = EXCLUDED.font, layout = EXCLUDED.layout, corners = EXCLUDED.corners,
  welcome_text = EXCLUDED.welcome_text, footer_note = EXCLUDED.footer_note,
  show_menu_version = EXCLUDED.show_menu_version, updated_at_utc = EXCLUDED.updated_at_utc, updated_by = EXCLUDED.updated_by
RETURNING id, tenant_id, branch_id, preset, accent_color, background_color, font, layout, corners,
       welcome_text, footer_note, show_menu_version, logo_version, (logo IS NOT NULL) AS has_logo,
       created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted;";
        // The fresh Guid is used only when a row is inserted. On conflict the existing id is kept
        // and returned, and theme.Id is never read. theme.UpdatedBy fills both created_by and
        // updated_by on insert. The conflict target includes the is_deleted = false predicate, so
        // the database needs a unique index on tenant_id and branch_id with that same predicate.
        // RETURNING sends back the stored row, so the caller sees the real id, logo_version and
        // has_logo.
        return await _uow.Connection.QuerySingleAsync<QrMenuTheme>(new CommandDefinition(sql, new
        {
            Id = Guid.NewGuid(),
            TenantId = _tenant.TenantId,
            theme.BranchId,
            theme.Preset,
            theme.AccentColor,
            theme.BackgroundColor,
            theme.Font,
            theme.Layout,
            theme.Corners,
            theme.WelcomeText,
            theme.FooterNote,
            theme.ShowMenuVersion,
            Now = now,
            By = theme.UpdatedBy
        }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes rows for good instead of flagging them, including any soft-deleted row for the
    /// branch and the logo stored with it. Returns true when at least one row was removed.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid branchId, CancellationToken ct = default)
    {
        const string sql = "DELETE FROM qr_menu_themes WHERE tenant_id = @TenantId AND branch_id = @BranchId;";
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, BranchId = branchId },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows > 0;
    }

    /// <summary>
    /// Replaces the logo and its content type and raises logo_version by one, for example from 2 to
    /// 3, so the version shown by theme reads changes with the image. Returns false and stores
    /// nothing when the branch has no live theme.
    /// </summary>
    public async Task<bool> SetLogoAsync(Guid branchId, byte[] data, string contentType, Guid? userId, CancellationToken ct = default)
    {
        const string sql = @"
UPDATE qr_menu_themes
SET logo = @Data, logo_content_type = @ContentType, logo_version = logo_version + 1,
    updated_at_utc = @Now, updated_by = @By
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;";
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Data = data, ContentType = contentType, Now = _clock.UtcNow, By = userId, TenantId = _tenant.TenantId, BranchId = branchId },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows > 0;
    }

    /// <summary>
    /// Also raises logo_version, so removing a logo changes the version just as replacing it does.
    /// Returns false when there is no live theme to update.
    /// </summary>
    public async Task<bool> ClearLogoAsync(Guid branchId, Guid? userId, CancellationToken ct = default)
    {
        const string sql = @"
UPDATE qr_menu_themes
SET logo = NULL, logo_content_type = NULL, logo_version = logo_version + 1,
    updated_at_utc = @Now, updated_by = @By
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;";
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql,
            new { Now = _clock.UtcNow, By = userId, TenantId = _tenant.TenantId, BranchId = branchId },
            transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows > 0;
    }

    /// <summary>
    /// Returns null both when the branch has no live theme and when its theme has no logo, because
    /// the query requires logo IS NOT NULL.
    /// </summary>
    public async Task<QrMenuLogo?> GetLogoAsync(Guid branchId, CancellationToken ct = default)
    {
        const string sql = @"
SELECT logo AS Logo, logo_content_type AS ContentType, logo_version AS Version
FROM qr_menu_themes
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false AND logo IS NOT NULL LIMIT 1;";
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<LogoRow>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, BranchId = branchId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : new QrMenuLogo(row.Logo, row.ContentType, row.Version);
    }

    /// <summary>
    /// Mapping target for GetLogoAsync; that query's column aliases match these property names.
    /// </summary>
    private sealed class LogoRow
    {
        public byte[] Logo { get; set; } = Array.Empty<byte>();
        public string ContentType { get; set; } = string.Empty;
        public int Version { get; set; }
    }
}
