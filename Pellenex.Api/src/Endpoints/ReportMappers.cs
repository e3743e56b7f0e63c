/*
 * Turns application-layer report DTOs into API response records through extension methods, plus a
 * request record for saving report settings. Each mapper passes the DTO's scalar fields straight
 * into a positional record constructor and projects each nested collection into a new list of
 * response records. No state is shared, and no mapper depends on another, except that the
 * dashboard builds its two KPI records inline.
 */
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Services.Reporting;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Every method is named ToResponse, so the compiler picks the overload from the DTO type the
/// caller holds.
/// </summary>
internal static class ReportMappers
{
    /// <summary>
    /// Arguments are positional, so their order must match the response record's constructor;
    /// swapping two decimals of the same type would still compile but mislabel values. ToList runs
    /// each projection once, here, so the response holds concrete lists instead of deferred queries
    /// over the DTO.
    /// </summary>
    public static SalesReportResponse ToResponse(this SalesReportDto d) =>
        new(d.FromDate, d.ToDate, d.TimezoneId,
            d.TotalRevenue, d.PreviousRevenue, d.AvgBasket, d.SalesCount,
            d.OpenTableCount, d.PendingTableRevenue,
            d.CreditOutstanding, d.CreditCustomerCount,
            d.CashSplit, d.CardSplit, d.CreditSplit,
            d.Hourly.Select(h => new HourBucketResponse(h.Hour, h.Revenue, h.Sales)).ToList(),
            d.TopProducts.Select(t => new TopProductResponse(t.Name, t.Quantity, t.Revenue)).ToList());

    public static ProductReportResponse ToResponse(this ProductReportDto d) =>
        new(d.FromDate, d.ToDate, d.TimezoneId,
            d.Products.Select(p => new ProductSalesResponse(p.Name, p.Quantity, p.NetRevenue, p.UnitCost, p.TotalCost, p.Profit)).ToList(),
            d.Categories.Select(c => new CategorySalesResponse(c.Name, c.SalesCount, c.Quantity, c.NetRevenue, c.TotalCost, c.Profit)).ToList());

    /// <summary>
    /// Confidence is passed through as the reporting service computed it; nothing is derived here
    /// from TogetherCount or ProductASaleCount.
    /// </summary>
    public static ProductCorrelationReportResponse ToResponse(this ProductCorrelationReportDto d) =>
        new(d.FromDate, d.ToDate, d.TimezoneId,
            d.Pairs.Select(p => new ProductCorrelationResponse(
                p.ProductAId, p.ProductA, p.ProductBId, p.ProductB,
                p.TogetherCount, p.ProductASaleCount, p.Confidence)).ToList());

    public static CashierReportResponse ToResponse(this CashierReportDto d) =>
        new(d.FromDate, d.ToDate, d.TimezoneId,
            d.Cashiers.Select(c => new CashierPerfResponse(c.Name, c.SalesCount, c.Revenue, c.AvgBasket, c.RefundAmount)).ToList());

    public static PaymentReportResponse ToResponse(this PaymentReportDto d) =>
        new(d.FromDate, d.ToDate, d.TimezoneId,
            d.Methods.Select(m => new PaymentMethodResponse(m.Method, m.Amount, m.Count)).ToList(),
            d.RefundCount, d.RefundTotal, d.NetRevenue);

    public static TaxReportResponse ToResponse(this TaxReportDto d) =>
        new(d.FromDate, d.ToDate, d.TimezoneId,
            d.Rates.Select(x => new TaxRateResponse(x.Rate, x.Base, x.Tax)).ToList(),
            d.TotalBase, d.TotalTax);

    public static StockMovementReportResponse ToResponse(this StockMovementReportDto d) =>
        new(d.FromDate, d.ToDate, d.TimezoneId,
            d.Movements.Select(x => new StockMovementResponse(x.OccurredAtUtc, x.ProductName, x.Type, x.Quantity, x.UnitCost, x.RefDocumentType)).ToList(),
            d.IsLimited);

    /// <summary>
    /// Today and Month map to the same KPI record type, so their order in this constructor decides
    /// which figures the client sees as today's and which as the month's.
    /// </summary>
    public static DashboardResponse ToResponse(this DashboardReportDto d) =>
        new(
            new DashboardKpiResponse(d.Today.SalesCount, d.Today.Revenue, d.Today.RefundTotal),
            new DashboardKpiResponse(d.Month.SalesCount, d.Month.Revenue, d.Month.RefundTotal),
            d.Last30Days.Select(x => new DashboardDailyRevenueResponse(x.Date, x.Revenue)).ToList(),
            d.DuePayments.Select(x => new DashboardDuePaymentResponse(x.SupplierName, x.InvoiceNo, x.DueDate, x.GrandTotal)).ToList(),
            d.RecentSales.Select(x => new DashboardRecentSaleResponse(x.Number, x.GrandTotal, x.Status, x.CreatedAtUtc)).ToList(),
            d.LowStockCount);
}

/// <summary>
/// Only BusinessDayStart is required; every other setting is nullable with a null default, so a
/// request can leave it out, and null stays distinct from an explicit false or zero.
/// </summary>
public sealed record SaveReportSettingsRequest(
    string BusinessDayStart,
    bool? AutoCloseShifts = null,
    bool? BlindClose = null,
    decimal? MaxCashierDiscountPercent = null,
    bool? AllowRememberMe = null,
    bool? ServiceChargeEnabled = null,
    decimal? ServiceChargePercent = null,
    bool? CoverEnabled = null,
    decimal? CoverAmountPerGuest = null,
    Guid? ServiceTaxId = null,
    bool? SkipBeforePrepVoidRecords = null,
    bool? KitchenDisabled = null);
