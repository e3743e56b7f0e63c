/*
 * Plain mutable settings record covering business-day start, shift closing, the cashier discount
 * cap, service and cover charges, kitchen options and audit stamps; it holds data only and does no
 * validation.
 */
using System;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Report / operational settings: one org-wide row (BranchId
/// null) + optional per-branch overrides.</summary>
public sealed class ReportSettingsRow
{
    public Guid Id { get; set; }

    public Guid? BranchId { get; set; }

    public int BusinessDayStartMinutes { get; set; }

    public bool AutoCloseShifts { get; set; }

    public bool BlindClose { get; set; }

    /// <summary>
    /// Nullable, so a cap that was never set stays distinct from a cap of zero percent.
    /// </summary>
    public decimal? MaxCashierDiscountPercent { get; set; }

    public bool ServiceChargeEnabled { get; set; }

    public decimal ServiceChargePercent { get; set; }

    public bool CoverEnabled { get; set; }

    public decimal CoverAmountPerGuest { get; set; }

    public Guid? ServiceTaxId { get; set; }

    public bool SkipBeforePrepVoidRecords { get; set; }

    public bool KitchenDisabled { get; set; }

    /// <summary>
    /// Defaults to true, so a newly constructed row permits this unless it is set to false.
    /// </summary>
    public bool AllowRememberMe { get; set; } = true;

    public DateTime CreatedAtUtc { get; set; }

    public Guid? CreatedBy { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public Guid? UpdatedBy { get; set; }

    public long RowVersion { get; set; }
}
