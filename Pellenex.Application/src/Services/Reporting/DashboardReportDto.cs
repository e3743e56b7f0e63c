/*
 * Immutable records that carry dashboard data: one report combines KPI totals for today and for
 * the month, a revenue series by date, supplier payments that are due, and recent sales.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// LowStockCount is the last parameter and has a default, so callers can leave it out and get 0.
/// </summary>
public sealed record DashboardReportDto(
    DashboardKpiDto Today,
    DashboardKpiDto Month,
    IReadOnlyList<DashboardDailyRevenueDto> Last30Days,
    IReadOnlyList<DashboardDuePaymentDto> DuePayments,
    IReadOnlyList<DashboardRecentSaleDto> RecentSales,
    int LowStockCount = 0);

public sealed record DashboardKpiDto(int SalesCount, decimal Revenue, decimal RefundTotal);

public sealed record DashboardDailyRevenueDto(DateOnly Date, decimal Revenue);

public sealed record DashboardDuePaymentDto(
    string SupplierName,
    string InvoiceNo,
    DateOnly DueDate,
    decimal GrandTotal);

public sealed record DashboardRecentSaleDto(
    string Number,
    decimal GrandTotal,
    string Status,
    DateTime CreatedAtUtc);
