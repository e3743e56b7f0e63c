namespace Pellenex.Application.Services.Reporting;

/// <summary>The editable report settings for one location — the stored row, or the built-in defaults when none exists.</summary>
/// <param name="BusinessDayStart">&quot;HH:mm&quot; form of <see cref="BusinessDayStartMinutes"/>, the API/admin display.</param>
/// <param name="UpdatedAtUtc">Set only for a real stored row — <c>null</c> for the built-in defaults.</param>
public sealed record ReportSettingsDto(
    string BusinessDayStart,
    int BusinessDayStartMinutes,
    DateTime? UpdatedAtUtc,
    bool AutoCloseShifts = false,
    bool BlindClose = false,
    decimal? MaxCashierDiscountPercent = null,
    bool AllowRememberMe = true,
    bool ServiceChargeEnabled = false,
    decimal ServiceChargePercent = 0,
    bool CoverEnabled = false,
    decimal CoverAmountPerGuest = 0,
    Guid? ServiceTaxId = null,
    bool SkipBeforePrepVoidRecords = false,
    bool KitchenDisabled = false);
