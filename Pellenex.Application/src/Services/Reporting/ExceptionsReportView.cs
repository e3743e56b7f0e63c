namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Composed exceptions-report view. <see cref="UserDetailIncluded"/> reflects whether the
/// per-user detail rows are populated, and <see cref="DrawerOpens"/> optionally carries the
/// drawer-open evidence. Thresholds echo the configuration in effect for the report.
/// </summary>
public sealed record ExceptionsReportView(
    DateTime FromUtc,
    DateTime ToUtc,
    string TimezoneId,
    bool UserDetailIncluded,
    int PrepThresholdMinutes,
    int OpenThresholdMinutes,
    ExceptionSummary Summary,
    IReadOnlyList<AdjustmentExceptionItem> Voids,
    IReadOnlyList<AdjustmentExceptionItem> Comps,
    IReadOnlyList<WasteReasonSummary> SaleWasteByReason,
    IReadOnlyList<ApprovalCapabilityCount> ApprovalsByCapability,
    IReadOnlyList<ApprovalExceptionItem> Approvals,
    IReadOnlyList<ReprintExceptionItem> Reprints,
    IReadOnlyList<SlowPreparationItem> SlowPreparations,
    IReadOnlyList<LateOrderItem> LateOrders,
    IReadOnlyList<LongOpenTableItem> LongOpenTables,
    IReadOnlyList<PriceOverrideItem> PriceOverrides,
    IReadOnlyList<ExceptionUserRow> ByUser,
    IReadOnlyList<DrawerOpenExceptionItem>? DrawerOpens = null);
