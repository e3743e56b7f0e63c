/*
 * Declares the read queries behind the service timing and consumption-control reports. Every
 * method takes a UTC from/to window and an optional branch filter and returns a read-only list of
 * rows, and item timings can also be narrowed by station.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IServiceReportRepository
{
    /// <summary>
    /// The branch and station filters have no default values, so callers must pass both explicitly,
    /// even when passing null.
    /// </summary>
    Task<IReadOnlyList<ServiceItemTimingRow>> ListItemTimingsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, Guid? stationId,
        CancellationToken ct = default);

    Task<IReadOnlyList<TableVisitTimingRow>> ListTableVisitsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    Task<IReadOnlyList<OrderTimingRow>> ListOrderTimingsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    // ---- Tüketim kontrol raporu ----

    Task<IReadOnlyList<AdjustmentExceptionRow>> ListAdjustmentsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    /// <summary>
    /// The consumption-control queries use the same window and branch filter as the timing queries,
    /// and each one returns its own row type.
    /// </summary>
    Task<IReadOnlyList<ApprovalExceptionRow>> ListUsedApprovalsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    Task<IReadOnlyList<ReprintExceptionRow>> ListReprintsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    Task<IReadOnlyList<PriceOverrideRow>> ListPriceOverridesAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    Task<IReadOnlyList<DrawerOpenRow>> ListDrawerOpensAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);
}
