/*
 * Stores and reads menu design assets, with their raw bytes, and named themes in tenant-scoped
 * tables through Dapper. Each statement takes its tenant id from the injected tenant context and
 * runs on the unit of work's connection and transaction, so writes join whatever transaction the
 * caller has opened. Reads skip rows flagged is_deleted, while the delete methods remove rows
 * outright. Listing and counting share one filter, so a count matches the number of rows the list
 * would return for the same kind and design.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Dapper persistence for menu design assets (background images / stickers) and the reusable
/// theme library, both tenant-scoped.
/// </summary>
internal sealed class MenuDesignAssetRepository : IMenuDesignAssetRepository
{
    /// <summary>
    /// Source of the connection and transaction handed to every command in this class.
    /// </summary>
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Its TenantId is bound into every statement, so no method reads or changes another tenant's
    /// rows.
    /// </summary>
    private readonly ITenantContext _tenant;

    public MenuDesignAssetRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    /// <summary>
    /// A null designId lists assets tied to no design, while a non-null one lists only that
    /// design's assets. Rows come oldest first, with id breaking ties between equal timestamps so
    /// the order stays stable.
    /// </summary>
    public async Task<IReadOnlyList<MenuDesignAssetRow>> ListAsync(string kind, Guid? designId, CancellationToken ct = default)
    {
        // IS NOT DISTINCT FROM lets a null @DesignId match rows whose design_id is null, which
        // plain = never would; the ::uuid cast gives the parameter a type even when null is sent.
        const string sql = """
            SELECT id AS Id, design_id AS DesignId, kind AS Kind, name AS Name, content_type AS ContentType,
                   size_bytes AS SizeBytes, created_at_utc AS CreatedAtUtc
            FROM menu_design_assets
            WHERE tenant_id = @TenantId AND kind = @Kind AND is_deleted = false
              AND design_id IS NOT DISTINCT FROM @DesignId::uuid
            ORDER BY created_at_utc, id;
            """;
        return (await _uow.Connection.QueryAsync<MenuDesignAssetRow>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, Kind = kind, DesignId = designId }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false)).ToList();
    }

    /// <summary>
    /// Same filter as ListAsync, null-design rule included, so three live stickers on one design
    /// give 3 here and three rows there.
    /// </summary>
    public Task<int> CountAsync(string kind, Guid? designId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT count(*) FROM menu_design_assets
            WHERE tenant_id = @TenantId AND kind = @Kind AND is_deleted = false AND design_id IS NOT DISTINCT FROM @DesignId::uuid;
            """;
        return _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, Kind = kind, DesignId = designId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Size is taken from data.Length, not from the row, and row_version starts at 0 with the
    /// created and updated columns both set to nowUtc and userId.
    /// </summary>
    public async Task InsertAsync(MenuDesignAssetRow row, byte[] data, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql = """
            INSERT INTO menu_design_assets
              (id, tenant_id, design_id, kind, name, content_type, data, size_bytes, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @DesignId, @Kind, @Name, @ContentType, @Data, @SizeBytes, @Now, @UserId, @Now, @UserId, 0, false);
            """;
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            row.Id,
            TenantId = _tenant.TenantId,
            row.DesignId,
            row.Kind,
            row.Name,
            row.ContentType,
            Data = data,
            SizeBytes = data.Length,
            Now = nowUtc,
            UserId = userId,
        }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Reached only if the insert did not throw, so the caller's row ends up holding the stored
        // size and timestamp without a reread.
        row.SizeBytes = data.Length;
        row.CreatedAtUtc = nowUtc;
    }

    /// <summary>
    /// Returns null when the id is unknown, belongs to another tenant or is flagged deleted.
    /// </summary>
    public async Task<MenuDesignAssetData?> GetDataAsync(Guid assetId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT data AS Data, content_type AS ContentType FROM menu_design_assets
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<DataRow>(new CommandDefinition(sql,
            new { Id = assetId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : new MenuDesignAssetData(row.Data, row.ContentType);
    }

    /// <summary>
    /// Matches on id and tenant only, so it also removes rows already flagged deleted; true means
    /// at least one row went.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid assetId, CancellationToken ct = default)
    {
        const string sql = "DELETE FROM menu_design_assets WHERE id = @Id AND tenant_id = @TenantId;";
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = assetId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows > 0;
    }

    /// <summary>Physically removes every asset of a design.</summary>
    public async Task DeleteByDesignAsync(Guid designId, CancellationToken ct = default)
    {
        // The tenant filter means a design id from another tenant removes nothing; the affected
        // row count is not reported.
        const string sql = "DELETE FROM menu_design_assets WHERE design_id = @DesignId AND tenant_id = @TenantId;";
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { DesignId = designId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Mapping target used only by GetDataAsync, copied into MenuDesignAssetData before returning.
    /// </summary>
    private sealed class DataRow
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public string ContentType { get; set; } = "";
    }

    /// <summary>
    /// Themes come back sorted by name ignoring case, id breaking ties; the jsonb column is cast to
    /// text so it maps onto a string property.
    /// </summary>
    public async Task<IReadOnlyList<MenuDesignThemeRow>> ListThemesAsync(CancellationToken ct = default)
    {
        const string sql = """
            SELECT id AS Id, name AS Name, theme::text AS ThemeJson, updated_at_utc AS UpdatedAtUtc
            FROM menu_design_themes WHERE tenant_id = @TenantId AND is_deleted = false
            ORDER BY lower(name), id;
            """;
        return (await _uow.Connection.QueryAsync<MenuDesignThemeRow>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).ToList();
    }

    /// <summary>
    /// Counts exactly the live themes that ListThemesAsync would return.
    /// </summary>
    public Task<int> CountThemesAsync(CancellationToken ct = default)
    {
        const string sql = "SELECT count(*) FROM menu_design_themes WHERE tenant_id = @TenantId AND is_deleted = false;";
        return _uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, new { TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Compares lower-cased names, the same key the upsert conflicts on, so "Summer" and "summer"
    /// count as one theme.
    /// </summary>
    public Task<bool> ThemeExistsAsync(string name, CancellationToken ct = default)
    {
        const string sql = """
            SELECT EXISTS (SELECT 1 FROM menu_design_themes WHERE tenant_id = @TenantId AND lower(name) = lower(@Name) AND is_deleted = false);
            """;
        return _uow.Connection.ExecuteScalarAsync<bool>(new CommandDefinition(sql,
            new { TenantId = _tenant.TenantId, Name = name }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Inserts a theme or, when a live theme with the same name ignoring case exists, overwrites
    /// its name, theme JSON and update stamp in place, leaving created_at_utc and created_by as
    /// they were. The fresh Guid is used only on insert; on conflict RETURNING yields the existing
    /// row's id. Example: saving "summer" over "Summer" keeps that row's id but stores the name as
    /// "summer". The ::jsonb cast makes the statement fail if themeJson is not valid JSON.
    /// </summary>
    public Task<MenuDesignThemeRow> UpsertThemeAsync(string name, string themeJson, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql = """
            INSERT INTO menu_design_themes
              (id, tenant_id, name, theme, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @Name, @ThemeJson::jsonb, @Now, @UserId, @Now, @UserId, 0, false)
            ON CONFLICT (tenant_id, lower(name)) WHERE is_deleted = false
            DO UPDATE SET name = EXCLUDED.name, theme = EXCLUDED.theme, updated_at_utc = EXCLUDED.updated_at_utc, updated_by = EXCLUDED.updated_by
            RETURNING id AS Id, name AS Name, theme::text AS ThemeJson, updated_at_utc AS UpdatedAtUtc;
            """;
        return _uow.Connection.QuerySingleAsync<MenuDesignThemeRow>(new CommandDefinition(sql, new
        {
            Id = Guid.NewGuid(),
            TenantId = _tenant.TenantId,
            Name = name,
            ThemeJson = themeJson,
            Now = nowUtc,
            UserId = userId,
        }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Removes the row outright; false means no theme with this id exists for the tenant.
    /// </summary>
    public async Task<bool> DeleteThemeAsync(Guid id, CancellationToken ct = default)
    {
        const string sql = "DELETE FROM menu_design_themes WHERE id = @Id AND tenant_id = @TenantId;";
        var rows = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows > 0;
    }
}
