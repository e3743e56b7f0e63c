/*
 * Immutable dashboard records that pair a today and a month KPI snapshot with daily revenue, due
 * payment and recent sale lists.
 */
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// LowStockCount defaults to 0 when a caller omits it.
/// </summary>
public sealed record DashboardResponse(
    DashboardKpiResponse Today,
    DashboardKpiResponse Month,
    IReadOnlyList<DashboardDailyRevenueResponse> Last30Days,
    IReadOnlyList<DashboardDuePaymentResponse> DuePayments,
    IReadOnlyList<DashboardRecentSaleResponse> RecentSales,
    int LowStockCount = 0);

/// <summary>
/// Used by both Today and Month, so each period reports the same three figures.
/// </summary>
public sealed record DashboardKpiResponse(
    int SalesCount,
    decimal Revenue,
    decimal RefundTotal);
