/*
 * Reads and writes report_settings rows with Dapper, scoping every statement to the tenant from
 * the injected tenant context and running it on the unit of work's connection and transaction. A
 * settings row is either tenant-wide, with a null branch_id, or tied to one branch.
 * GetEffectiveAsync falls back from a branch row to the tenant-wide row, while GetByScopeAsync
 * matches one scope exactly. Both writes copy the row_version the database returns onto the passed
 * row.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class ReportSettingsRepository : IReportSettingsRepository
{
    /// <summary>
    /// Aliases each snake_case column to its ReportSettingsRow property name so Dapper can map by
    /// name. Both reads splice this list into their SELECT, so a new column must be added here and
    /// to both write statements.
    /// </summary>
    private const string Columns = """

        id AS Id, branch_id AS BranchId, business_day_start_minutes AS BusinessDayStartMinutes,
        auto_close_shifts AS AutoCloseShifts, blind_close AS BlindClose,
        allow_remember_me AS AllowRememberMe, max_cashier_discount_percent AS MaxCashierDiscountPercent,
        service_charge_enabled AS ServiceChargeEnabled, service_charge_percent AS ServiceChargePercent,
        cover_enabled AS CoverEnabled, cover_amount_per_guest AS CoverAmountPerGuest, service_tax_id AS ServiceTaxId,
        skip_before_prep_void_records AS SkipBeforePrepVoidRecords, kitchen_disabled AS KitchenDisabled,
        created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc,
        updated_by AS UpdatedBy, row_version AS RowVersion
        """;

    /// <summary>
    /// Each command passes _uow.Transaction, so it joins whatever transaction the unit of work
    /// holds.
    /// </summary>
    private readonly IUnitOfWork _uow;
    /// <summary>
    /// Every statement binds its tenant id from here and never from the row.
    /// </summary>
    private readonly ITenantContext _tenant;

    public ReportSettingsRepository(IUnitOfWork uow, ITenantContext tenant)
    {
        _uow = uow;
        _tenant = tenant;
    }

    public Task<ReportSettingsRow?> GetEffectiveAsync(Guid? branchId, CancellationToken ct = default)
        => _uow.Connection.QuerySingleOrDefaultAsync<ReportSettingsRow>(new CommandDefinition(
            $"""
            SELECT {Columns}
            FROM report_settings
            WHERE tenant_id = @TenantId AND is_deleted = false
              AND (branch_id IS NULL OR branch_id = @BranchId)
            ORDER BY branch_id NULLS LAST
            LIMIT 1;
            """,
            new { TenantId = _tenant.TenantId, BranchId = branchId },
            _uow.Transaction, commandType: CommandType.Text, cancellationToken: ct));

    /// <summary>
    /// IS NOT DISTINCT FROM treats null as equal to null, so a null branchId selects only the
    /// tenant-wide row. A branch id selects only that branch's row, with no fallback.
    /// </summary>
    public Task<ReportSettingsRow?> GetByScopeAsync(Guid? branchId, CancellationToken ct = default)
        => _uow.Connection.QuerySingleOrDefaultAsync<ReportSettingsRow>(new CommandDefinition(
            $"""
            SELECT {Columns}
            FROM report_settings
            WHERE tenant_id = @TenantId AND is_deleted = false AND branch_id IS NOT DISTINCT FROM @BranchId
            LIMIT 1;
            """,
            new { TenantId = _tenant.TenantId, BranchId = branchId },
            _uow.Transaction, commandType: CommandType.Text, cancellationToken: ct));

    /// <summary>
    /// The tenant id, a starting row_version of 0 and is_deleted false are fixed here, whatever the
    /// row holds.
    /// </summary>
    public async Task InsertAsync(ReportSettingsRow row, CancellationToken ct = default)
    {
        var rowVersion = await _uow.Connection.QuerySingleAsync<long>(new CommandDefinition("""
            INSERT INTO report_settings
              (id, tenant_id, branch_id, business_day_start_minutes, auto_close_shifts, blind_close, max_cashier_discount_percent, allow_remember_me,
               service_charge_enabled, service_charge_percent, cover_enabled, cover_amount_per_guest, service_tax_id, skip_before_prep_void_records, kitchen_disabled,
               created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @Minutes, @AutoCloseShifts, @BlindClose, @MaxCashierDiscountPercent, @AllowRememberMe,
               @ServiceChargeEnabled, @ServiceChargePercent, @CoverEnabled, @CoverAmountPerGuest, @ServiceTaxId, @SkipBeforePrepVoidRecords, @KitchenDisabled,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
            RETURNING row_version;
            """,
            new
            {
                row.Id, TenantId = _tenant.TenantId, row.BranchId, Minutes = (short)row.BusinessDayStartMinutes,
                row.AutoCloseShifts, row.BlindClose, row.MaxCashierDiscountPercent, row.AllowRememberMe,
                row.ServiceChargeEnabled, row.ServiceChargePercent, row.CoverEnabled, row.CoverAmountPerGuest, row.ServiceTaxId, row.SkipBeforePrepVoidRecords, row.KitchenDisabled,
                row.CreatedAtUtc, row.CreatedBy, row.UpdatedAtUtc, row.UpdatedBy,
            },
            _uow.Transaction, commandType: CommandType.Text, cancellationToken: ct)).ConfigureAwait(false);
        // Keeps the caller's row in step with the stored version.
        row.RowVersion = rowVersion;
    }

    /// <summary>
    /// Only the settings and the update audit fields change, while branch_id and the creation
    /// fields stay as stored. QuerySingleAsync throws when no row matches, as for a deleted row or
    /// one from another tenant.
    /// </summary>
    public async Task UpdateAsync(ReportSettingsRow row, CancellationToken ct = default)
    {
        var rowVersion = await _uow.Connection.QuerySingleAsync<long>(new CommandDefinition("""
            UPDATE report_settings SET
              business_day_start_minutes = @Minutes,
              auto_close_shifts = @AutoCloseShifts,
              blind_close = @BlindClose,
              max_cashier_discount_percent = @MaxCashierDiscountPercent,
              allow_remember_me = @AllowRememberMe,
              service_charge_enabled = @ServiceChargeEnabled,
              service_charge_percent = @ServiceChargePercent,
              cover_enabled = @CoverEnabled,
              cover_amount_per_guest = @CoverAmountPerGuest,
              service_tax_id = @ServiceTaxId,
              skip_before_prep_void_records = @SkipBeforePrepVoidRecords,
              kitchen_disabled = @KitchenDisabled,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
            RETURNING row_version;
            """,
            new
            {
                row.Id, TenantId = _tenant.TenantId, Minutes = (short)row.BusinessDayStartMinutes,
                row.AutoCloseShifts, row.BlindClose, row.MaxCashierDiscountPercent, row.AllowRememberMe,
                row.ServiceChargeEnabled, row.ServiceChargePercent, row.CoverEnabled, row.CoverAmountPerGuest, row.ServiceTaxId, row.SkipBeforePrepVoidRecords, row.KitchenDisabled,
                row.UpdatedAtUtc, row.UpdatedBy,
            },
            _uow.Transaction, commandType: CommandType.Text, cancellationToken: ct)).ConfigureAwait(false);
        // Overwrites RowVersion with the value the database returns after the update.
        row.RowVersion = rowVersion;
    }
}
