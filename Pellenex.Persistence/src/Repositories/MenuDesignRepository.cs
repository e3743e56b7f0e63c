/*
 * Stores and reads menu designs in the menu_designs table with Dapper, running every statement on
 * the unit of work's connection and transaction and scoping each one to the current tenant. Reads
 * and writes skip soft-deleted rows, and deletion only sets is_deleted. List and single reads
 * report only whether a logo exists and its content type. The logo bytes are read by GetLogoAsync
 * and written by SetLogoAsync, while Insert and Update never touch the logo column. After an
 * insert or update, the row_version returned by the database is copied back onto the caller's row.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Menü tasarımlarının Postgres tabanlı deposu. Logo ikilisi (bytea + content_type)
/// ayrı bir çağrıyla okunur; liste ve tekil okumada yalnızca HasLogo döner.
/// </summary>
internal sealed class MenuDesignRepository : IMenuDesignRepository
{
    /// <summary>
    /// Column list for single-row reads. The jsonb document is cast to text so it maps to
    /// DocumentJson as a string. HasLogo is computed in SQL, so the logo bytes themselves are never
    /// fetched here.
    /// </summary>
    private const string Columns = """
        id AS Id, branch_id AS BranchId, name AS Name, kind AS Kind, document::text AS DocumentJson,
        (logo IS NOT NULL) AS HasLogo, logo_content_type AS LogoContentType,
        created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy,
        row_version AS RowVersion
        """;

    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;

    public MenuDesignRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    public async Task<IReadOnlyList<MenuDesignRow>> ListAsync(CancellationToken ct = default)
    {
        // The list leaves out the document and the created columns, so those properties keep their
        // defaults in listed rows. Ordering by name and then id keeps the order stable when two
        // designs share a name.
        const string sql = """
            SELECT id AS Id, branch_id AS BranchId, name AS Name, kind AS Kind, (logo IS NOT NULL) AS HasLogo,
                   logo_content_type AS LogoContentType, updated_at_utc AS UpdatedAtUtc, row_version AS RowVersion
            FROM menu_designs WHERE tenant_id = @TenantId AND is_deleted = false
            ORDER BY name, id;
            """;
        var rows = await _uow.Connection.QueryAsync<MenuDesignRow>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Materialized so the caller gets a list it can index and count.
        return rows.ToList();
    }

    public Task<MenuDesignRow?> GetAsync(Guid id, CancellationToken ct = default)
    {
        // Interpolating Columns is allowed in a const string because Columns is itself const. The
        // result is null when the id is unknown, belongs to another tenant, or is soft-deleted.
        const string sql = $"SELECT {Columns} FROM menu_designs WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;";
        return _uow.Connection.QuerySingleOrDefaultAsync<MenuDesignRow>(new CommandDefinition(
            sql, new { Id = id, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    public async Task InsertAsync(MenuDesignRow row, CancellationToken ct = default)
    {
        // The tenant comes from the tenant context, not from the row. row_version starts at 0 and
        // is_deleted at false whatever the row holds, and the logo column is left null.
        const string sql = """
            INSERT INTO menu_designs
              (id, tenant_id, branch_id, name, kind, document, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @Name, @Kind, @DocumentJson::jsonb, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
            RETURNING row_version;
            """;
        // The version returned by RETURNING is written back so the caller's row matches the stored
        // one.
        row.RowVersion = await _uow.Connection.QuerySingleAsync<long>(new CommandDefinition(sql, new
        {
            row.Id,
            TenantId = _tenant.TenantId,
            row.BranchId,
            row.Name,
            row.Kind,
            row.DocumentJson,
            row.CreatedAtUtc,
            row.CreatedBy,
            row.UpdatedAtUtc,
            row.UpdatedBy,
        }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<bool> UpdateAsync(MenuDesignRow row, CancellationToken ct = default)
    {
        // Only name, kind, document and the updated columns change; branch_id, the created columns
        // and the logo keep their stored values.
        const string sql = """
            UPDATE menu_designs SET
              name = @Name, kind = @Kind, document = @DocumentJson::jsonb, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
            RETURNING row_version;
            """;
        var version = await _uow.Connection.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(sql, new
        {
            row.Id,
            TenantId = _tenant.TenantId,
            row.Name,
            row.Kind,
            row.DocumentJson,
            row.UpdatedAtUtc,
            row.UpdatedBy,
        }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // No returned row means there is no live design with this id in this tenant. The caller
        // gets false and row.RowVersion is left as it was.
        if (!version.HasValue)
        {
            return false;
        }

        row.RowVersion = version.Value;
        return true;
    }

    public async Task<bool> DeleteAsync(Guid id, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        // Soft delete. Deleting the same id a second time matches no live row, affects 0 rows and
        // returns false.
        const string sql = """
            UPDATE menu_designs SET is_deleted = true, updated_at_utc = @Now, updated_by = @UserId
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
            """;
        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = id,
            TenantId = _tenant.TenantId,
            Now = nowUtc,
            UserId = userId,
        }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return affected > 0;
    }

    public async Task<MenuDesignLogo?> GetLogoAsync(Guid id, CancellationToken ct = default)
    {
        // Because of the logo IS NOT NULL filter, a design without a logo returns null, just like
        // a missing or deleted design.
        const string sql = """
            SELECT logo AS Data, logo_content_type AS ContentType FROM menu_designs
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false AND logo IS NOT NULL;
            """;
        var row = await _uow.Connection.QuerySingleOrDefaultAsync<LogoRow>(new CommandDefinition(
            sql, new { Id = id, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return row is null ? null : new MenuDesignLogo(row.Data, row.ContentType);
    }

    public async Task<bool> SetLogoAsync(Guid id, byte[] data, string contentType, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        // Replaces the logo and its content type and stamps the updating user and time. It returns
        // false when no live row in this tenant has the id.
        const string sql = """
            UPDATE menu_designs SET logo = @Data, logo_content_type = @ContentType, updated_at_utc = @Now, updated_by = @UserId
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
            """;
        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = id,
            TenantId = _tenant.TenantId,
            Data = data,
            ContentType = contentType,
            Now = nowUtc,
            UserId = userId,
        }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return affected > 0;
    }

    /// <summary>
    /// Private mapping target for GetLogoAsync. Its defaults are an empty array and an empty
    /// string.
    /// </summary>
    private sealed class LogoRow
    {
        public byte[] Data { get; set; } = [];
        public string ContentType { get; set; } = "";
    }
}
