/*
 * Stores per-terminal fiscal section assignments in the fiscal_section_maps table through Dapper.
 * Every statement is bound to the current tenant and runs on the unit of work's connection and
 * transaction. Writes update the live row for their key first and call InsertAsync only when that
 * update touches zero rows. Removal sets is_deleted instead of deleting rows, and the read filters
 * those rows out. Timestamps come from the injected clock, not from the database.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Dapper;

namespace Pellenex.Persistence.Repositories;

// ---------------------------------------------------------------------------
// FiscalSectionMapRepository — PostgreSQL / Dapper.
//
// Maps each VAT rate (and optionally a category) of a terminal to the
// fiscal section (SectionNo) its totals print on. Rows with a CategoryId
// are category-specific; rows with a null CategoryId apply to the whole rate.
// Soft-delete only.
// ---------------------------------------------------------------------------

internal sealed class FiscalSectionMapRepository : IFiscalSectionMapRepository
{
    /// <summary>
    /// Each command passes _uow.Transaction along with _uow.Connection, so these statements run
    /// inside whatever transaction the caller's unit of work currently holds.
    /// </summary>
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// TenantId is bound into every WHERE clause and INSERT here, so these methods only read or
    /// change rows of the current tenant.
    /// </summary>
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public FiscalSectionMapRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
    }

    public async Task<IReadOnlyList<FiscalSectionMapEntry>> ListByTerminalAsync(Guid terminalId, CancellationToken ct = default)
    {
        // Sorting by rate and then by category with NULLS FIRST puts each rate's rate-wide row
        // ahead of its category rows. For example, rate 2100 with a null row and one category row
        // lists the null row first.
        const string sql = """
            SELECT id AS Id, tax_rate_bp AS TaxRateBp, category_id AS CategoryId, section_no AS SectionNo
            FROM fiscal_section_maps
            WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND is_deleted = false
            ORDER BY tax_rate_bp, category_id NULLS FIRST;
            """;
        var rows = await _uow.Connection.QueryAsync<FiscalSectionMapEntry>(
            new CommandDefinition(sql,
                new { TenantId = _tenant.TenantId, TerminalId = terminalId },
                transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // AsList turns Dapper's enumerable into a list, which fits the IReadOnlyList return type.
        return rows.AsList();
    }

    // Rate-wide (category-null) mapping. null sectionNo → clear that rate's mapping.
    public async Task SetRateMapAsync(Guid terminalId, int taxRateBp, int? sectionNo, Guid? userId, CancellationToken ct = default)
    {
        if (sectionNo is null)
        {
            // Clearing the rate-wide pick — only that specific row, not the category-specific ones.
            const string del = """
                UPDATE fiscal_section_maps SET is_deleted = true, updated_at_utc = @Now, updated_by = @UserId
                WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND tax_rate_bp = @Rate AND category_id IS NULL AND is_deleted = false;
                """;
            // If no live rate-wide row exists, this update affects zero rows and the call simply
            // returns without error.
            await _uow.Connection.ExecuteAsync(
                new CommandDefinition(del, new { TenantId = _tenant.TenantId, TerminalId = terminalId, Rate = taxRateBp, Now = _clock.UtcNow, UserId = userId },
                    transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            return;
        }

        // Only a live rate-wide row is matched. After a clear, the soft-deleted row is left alone
        // and the fallback inserts a fresh row rather than reviving the old one.
        const string upd = """
            UPDATE fiscal_section_maps SET section_no = @SectionNo, updated_at_utc = @Now, updated_by = @UserId
            WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND tax_rate_bp = @Rate AND category_id IS NULL AND is_deleted = false;
            """;
        var updated = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(upd,
                new { TenantId = _tenant.TenantId, TerminalId = terminalId, Rate = taxRateBp, SectionNo = sectionNo, Now = _clock.UtcNow, UserId = userId },
                transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Zero updated rows means no live rate-wide row exists yet, so one is inserted with a null
        // CategoryId. sectionNo.Value is safe to read because the null case already returned
        // above.
        if (updated == 0)
            await InsertAsync(terminalId, taxRateBp, null, sectionNo.Value, userId, ct).ConfigureAwait(false);
    }

    // Category-specific mapping for just this category's items.
    public async Task UpsertCategoryMapAsync(Guid terminalId, Guid categoryId, int taxRateBp, int sectionNo, Guid? userId, CancellationToken ct = default)
    {
        const string upd = """
            UPDATE fiscal_section_maps SET section_no = @SectionNo, updated_at_utc = @Now, updated_by = @UserId
            WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND tax_rate_bp = @Rate AND category_id = @CategoryId AND is_deleted = false;
            """;
        var updated = await _uow.Connection.ExecuteAsync(
            new CommandDefinition(upd,
                new { TenantId = _tenant.TenantId, TerminalId = terminalId, Rate = taxRateBp, CategoryId = categoryId, SectionNo = sectionNo, Now = _clock.UtcNow, UserId = userId },
                transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // The first mapping for this category and rate is inserted here. Later calls with the same
        // key change section_no on that row in place.
        if (updated == 0)
            await InsertAsync(terminalId, taxRateBp, categoryId, sectionNo, userId, ct).ConfigureAwait(false);
    }

    // Delete a category-specific mapping. taxRateBp null = wildcard (any rate row for that category).
    public Task<int> DeleteCategoryMapAsync(Guid terminalId, Guid categoryId, int? taxRateBp, CancellationToken ct = default)
    {
        // The ::integer cast gives a null parameter a type so PostgreSQL can evaluate the IS NULL
        // test. With Rate null, every live row for the category is soft-deleted; with Rate 2100,
        // only that rate's row is.
        const string sql = """
            UPDATE fiscal_section_maps SET is_deleted = true, updated_at_utc = @Now
            WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND category_id = @CategoryId
              AND (@Rate::integer IS NULL OR tax_rate_bp = @Rate) AND is_deleted = false;
            """;
        // The returned count is the number of rows soft-deleted, and it is 0 when nothing matched.
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql,
                new { TenantId = _tenant.TenantId, TerminalId = terminalId, CategoryId = categoryId, Rate = taxRateBp, Now = _clock.UtcNow },
                transaction: _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Creates a row with a new Guid, row_version 0 and is_deleted false. The created and updated
    /// fields take the same clock value and user. Callers reach this only after their update
    /// matched no row.
    /// </summary>
    private Task InsertAsync(Guid terminalId, int taxRateBp, Guid? categoryId, int sectionNo, Guid? userId, CancellationToken ct)
    {
        const string sql = """
            INSERT INTO fiscal_section_maps
              (id, tenant_id, terminal_id, tax_rate_bp, category_id, section_no, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES (@Id, @TenantId, @TerminalId, @Rate, @CategoryId, @SectionNo, @Now, @UserId, @Now, @UserId, 0, false);
            """;
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql,
                new { Id = Guid.NewGuid(), TenantId = _tenant.TenantId, TerminalId = terminalId, Rate = taxRateBp, CategoryId = categoryId, SectionNo = sectionNo, Now = _clock.UtcNow, UserId = userId },
                transaction: _uow.Transaction, cancellationToken: ct));
    }
}
