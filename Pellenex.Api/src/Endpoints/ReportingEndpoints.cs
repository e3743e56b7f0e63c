/*
 * Registers the read-only reporting HTTP API under one authorized route group and turns each
 * request into a call to a reporting service. Each handler follows the same path: it validates the
 * date or date range with the shared parse helpers, fills in defaults such as the
 * "Europe/Istanbul" time zone, calls the service, and projects a successful result as JSON, a CSV
 * file or base64 ESC/POS bytes. When a cash session id is supplied, the parse helpers skip date
 * parsing and substitute today's UTC date, so the session alone selects the data. The branch
 * summary endpoint is the exception: it opens its own unit of work, resolves the period and
 * queries the repository directly.
 */
using System.Collections.Generic;
using Pellenex.Api;
using Pellenex.Api.Auth;
using Pellenex.Api.Bootstrap;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Application.Services.Inventory;
using Pellenex.Application.Services.Printing;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Common;
using Microsoft.AspNetCore.Http;

namespace Pellenex.Api.Endpoints;

public static class ReportingEndpoints
{
    /// <summary>
    /// Extension method called once at startup; it returns the same builder so registration can be
    /// chained.
    /// </summary>
    public static IEndpointRouteBuilder MapReportingEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route mapped on this group inherits authorization, the license check and the
        // "report.read" capability, so none of the handlers below check these again.
        var reports = app.MapGroup("/api/v1/reports")
            .RequireAuthorization()
            .RequireValidLicense()
            .RequireCapability("report.read");

        // Current-state dashboard; it takes no date, only an optional time zone and branch.
        reports.MapGet("/dashboard", async (
            string? tz,
            Guid? branchId,
            GetDashboardService svc,
            CancellationToken ct) =>
        {
            // A missing tz falls back to "Europe/Istanbul" before reaching the service; most
            // handlers below repeat this default.
            var r = await svc.ExecuteAsync(
                tz ?? "Europe/Istanbul",
                branchId,
                ct);

            // Only the success projection is supplied here; the result is mapped to the response
            // contract before serialization.
            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        // Single-day end-of-day report, returned as the service DTO without a response mapping.
        reports.MapGet("/end-of-day", async (
            string date,
            string? tz,
            Guid? branchId,
            Guid? terminalId,
            GetEndOfDayReportService svc,
            CancellationToken ct) =>
        {
            // Passing null as the session id forces the date to be parsed, so this route always
            // needs a valid date and answers 400 when it is not.
            if (ParseOrProblem(date, null, out var day) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                day,
                tz ?? "Europe/Istanbul",
                branchId,
                terminalId,
                ct);

            // The method group Results.Ok serializes the DTO as it stands.
            return r.Match(Results.Ok);
        });

        // Same report as /end-of-day, rendered for a receipt printer and returned as encoded bytes
        // instead of JSON fields.
        reports.MapGet("/end-of-day/escpos", async (
            string date,
            string? tz,
            Guid? branchId,
            Guid? terminalId,
            int? width,
            bool? lines,
            GetEndOfDayReportService svc,
            CancellationToken ct) =>
        {
            if (ParseOrProblem(date, null, out var day) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                day,
                tz ?? "Europe/Istanbul",
                branchId,
                terminalId,
                ct);

            return r.Match(dto =>
            {
                // Only a width of exactly 32 is kept; null or any other value, such as 40 or 80,
                // becomes 42. Separator lines are off unless lines=true.
                var layout = EndOfDayPrintLayout.Build(
                    dto,
                    width == 32 ? 32 : 42,
                    lines ?? false);
                // The layout is encoded with fixed options that the request cannot change.
                var bytes = EscPosEncoder.Encode(
                    layout,
                    new Pellenex.Application.Services.Printing.EscPosOptions(13, 4, true));

                // The raw printer bytes are wrapped in a JSON object as a base64 string so they
                // survive transport as text.
                return Results.Ok(new
                {
                    base64 = Convert.ToBase64String(bytes),
                });
            });
        });

        // Daily summary that can be scoped either by date or by a cash session.
        reports.MapGet("/daily", async (
            string date,
            string? tz,
            Guid? branchId,
            Guid? cashSessionId,
            GetDailyReportService svc,
            CancellationToken ct) =>
        {
            // With a cashSessionId the date string is ignored and day becomes today's UTC date, so
            // an invalid date does not fail in session mode.
            if (ParseOrProblem(date, cashSessionId, out var day) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                day,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        reports.MapGet("/daily/csv", async (
            string date,
            string? tz,
            Guid? branchId,
            Guid? cashSessionId,
            GetDailyReportService svc,
            CancellationToken ct) =>
        {
            if (ParseOrProblem(date, cashSessionId, out var day) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                day,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            // Builds a one-row CSV; the file name ends in the date as sent, or in "vardiya-" plus
            // the first 8 hex digits of the session id when a session is given.
            return r.Match(d => CsvBuilder.File(
                $"rapor-daily-{FileTag(date, cashSessionId)}.csv",
                ["Tarih", "Toplam Ciro", "Satış Sayısı", "Ortalama Sepet", "Açık Masa", "Bekleyen Masa", "Veresiye Bakiye"],
                [[d.Date, d.TotalRevenue, d.SalesCount, d.AvgBasket, d.OpenTableCount, d.PendingTableRevenue, d.CreditOutstanding]]));
        });

        // Unlike most handlers, this one passes tz to the service unchanged, so a missing tz
        // arrives there as null.
        reports.MapGet("/consumption-reconciliation", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            ConsumptionReconciliationService svc,
            CancellationToken ct) =>
        {
            // Range parsing; in session mode both dates become today's UTC date and from/to are
            // not read.
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            return (await svc.ExecuteAsync(
                    fromDate,
                    toDate,
                    tz,
                    cashSessionId,
                    ct))
                    .Match(Results.Ok);
        });

        // Portion cost report; tz is also forwarded unchanged here, possibly null.
        reports.MapGet("/portion-cost", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            PortionCostReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            return (await svc.ExecuteAsync(
                    fromDate,
                    toDate,
                    tz,
                    cashSessionId,
                    ct))
                    .Match(Results.Ok);
        });

        reports.MapGet("/portion-cost/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            PortionCostReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            // The CSV has one row per product, in the order the service returns them.
            return (await svc.ExecuteAsync(
                    fromDate,
                    toDate,
                    tz,
                    cashSessionId,
                    ct))
                    .Match(r => CsvBuilder.File(
                        $"rapor-portion-cost-{FileTag(from, cashSessionId)}.csv",
                        [
                            "Ürün", "Satılan Adet", "Net Ciro", "Maliyet",
                            "Tahmini Maliyet", "Brüt Kâr", "Marj %",
                            "Maliyet Durumu", "İkram Adedi", "İkram Maliyeti",
                        ],
                        r.Products.Select(p => (IReadOnlyList<object?>)new object?[]
                        {
                            p.ProductName, p.SoldQuantity, p.NetRevenue,
                            p.ConsumptionCost, p.EstimatedCost, p.GrossProfit,
                            p.MarginPercent,
                            p.Estimated ? $"{p.CostStatus} (Tahmini)" : p.CostStatus,
                            p.CompQuantity, p.CompCost,
                        })));
        });

        // Sales report over a date range, optionally narrowed by branch and cash session.
        reports.MapGet("/sales", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetSalesReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });


        // Hour-by-hour and weekday-by-hour sales distribution over the range.
        reports.MapGet("/hourly-heatmap", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetHourlyHeatmapService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            // The DTO is copied field by field into response records; the collection expressions
            // materialize both sequences into lists before serialization.
            return r.Match(
                onSuccess: r => Results.Ok(new HourlyHeatmapResponse(
                    r.FromDate,
                    r.ToDate,
                    r.TimezoneId,
                    [.. r.Hours.Select(h => new HeatmapHourResponse(
                        h.Hour,
                        h.SalesCount,
                        h.Revenue,
                        h.AverageTicket))],
                    [.. r.Cells.Select(c => new HeatmapCellResponse(
                        c.Weekday,
                        c.Hour,
                        c.SalesCount,
                        c.Revenue))],
                    r.TotalSalesCount,
                    r.TotalRevenue,
                    r.AverageTicket)));
        });

        // CSV export of the sales summary as a single data row, including the previous period's
        // revenue.
        reports.MapGet("/sales/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetSalesReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            return r.Match(d => CsvBuilder.File(
                $"rapor-sales-{FileTag(from, cashSessionId)}.csv",
                ["Başlangıç", "Bitiş", "Toplam Ciro", "Önceki Ciro", "Ortalama Sepet", "Satış Sayısı", "Açık Masa", "Veresiye Bakiye"],
                [[d.FromDate, d.ToDate, d.TotalRevenue, d.PreviousRevenue, d.AvgBasket, d.SalesCount, d.OpenTableCount, d.CreditOutstanding]]));
        });

        // Product and category performance report for the range.
        reports.MapGet("/products", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetProductReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        reports.MapGet("/products/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetProductReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            // The export uses the limited variant with a cap of 10000 products, a value the caller
            // cannot change.
            var r = await svc.ExecuteWithLimitAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                10000,
                cashSessionId,
                ct);

            // Product rows come first, then category rows, told apart by the first column; product
            // rows leave the sales count empty and category rows leave the unit cost empty.
            return r.Match(r => CsvBuilder.File(
                $"rapor-products-{FileTag(from, cashSessionId)}.csv",
                ["Tür", "Ad", "Satış Adedi", "Miktar", "Net Ciro", "Birim Maliyet", "Toplam Maliyet", "Kâr"],
                r.Products.Select(p => (IReadOnlyList<object?>)new object?[]
                {
                    "Ürün", p.Name, null, p.Quantity, p.NetRevenue,
                    p.UnitCost, p.TotalCost, p.Profit,
                }).Concat(r.Categories.Select(c => (IReadOnlyList<object?>)new object?[]
                {
                    "Kategori", c.Name, c.SalesCount, c.Quantity, c.NetRevenue,
                    null, c.TotalCost, c.Profit,
                }))));
        });

        // Products bought together on the same receipt; limit defaults to 50 and minTogether to 2.
        reports.MapGet("/product-correlations", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            Guid? productId,
            int? limit,
            int? minTogether,
            GetProductCorrelationReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            // This service takes productId before branchId, unlike the other range services here,
            // which take branchId first.
            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                productId,
                branchId,
                limit ?? 50,
                minTogether ?? 2,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        // The CSV variant has no limit parameter; it always asks for up to 200 pairs.
        reports.MapGet("/product-correlations/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            Guid? productId,
            int? minTogether,
            GetProductCorrelationReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                productId,
                branchId,
                200,
                minTogether ?? 2,
                cashSessionId,
                ct);

            // One row per product pair; the last column carries the pair's Confidence value under
            // the "Oran %" header.
            return r.Match(r => CsvBuilder.File(
                $"rapor-korelasyon-{FileTag(from, cashSessionId)}.csv",
                ["Ürün", "Birlikte Alınan", "Birlikte Fiş", "Ürün Fiş Sayısı", "Oran %"],
                r.Pairs.Select(p => (IReadOnlyList<object?>)new object?[]
                {
                    p.ProductA, p.ProductB, p.TogetherCount,
                    p.ProductASaleCount, p.Confidence,
                })));
        });

        // Per-cashier sales report for the range.
        reports.MapGet("/cashiers", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetCashierReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        reports.MapGet("/cashiers/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetCashierReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            // One CSV row per cashier, including the refund amount.
            return r.Match(r => CsvBuilder.File(
                $"rapor-cashiers-{FileTag(from, cashSessionId)}.csv",
                ["Kasiyer", "Satış Sayısı", "Ciro", "Ortalama Sepet", "İade"],
                r.Cashiers.Select(x => (IReadOnlyList<object?>)new object?[]
                {
                    x.Name, x.SalesCount, x.Revenue, x.AvgBasket, x.RefundAmount,
                })));
        });

        // Report of totals per payment method.
        reports.MapGet("/payments", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetPaymentReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        reports.MapGet("/payments/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetPaymentReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            // Method rows are followed by a final "Net Ciro" row whose count column is empty.
            return r.Match(r => CsvBuilder.File(
                $"rapor-payments-{FileTag(from, cashSessionId)}.csv",
                ["Ödeme Yöntemi", "İşlem Sayısı", "Tutar"],
                [.. r.Methods.Select(m => (IReadOnlyList<object?>)new object?[] { m.Method, m.Count, m.Amount }),
                    new object?[] { "Net Ciro", null, r.NetRevenue }]));
        });

        // Tax report grouped by VAT rate.
        reports.MapGet("/tax", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetTaxReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        reports.MapGet("/tax/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? branchId,
            GetTaxReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                branchId,
                cashSessionId,
                ct);

            // Rate rows are followed by a "Toplam" row carrying the totals from the service.
            return r.Match(r => CsvBuilder.File(
                $"rapor-tax-{FileTag(from, cashSessionId)}.csv",
                ["KDV Oranı", "Matrah", "KDV"],
                [.. r.Rates.Select(x => (IReadOnlyList<object?>)new object?[] { x.Rate, x.Base, x.Tax }),
                    new object?[] { "Toplam", r.TotalBase, r.TotalTax }]));
        });

        // Stock movement list, optionally filtered to one product.
        reports.MapGet("/stock-movements", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? productId,
            Guid? branchId,
            GetStockMovementReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                productId,
                branchId,
                cashSessionId,
                ct);

            return r.Match(
                onSuccess: r => Results.Ok(r.ToResponse()));
        });

        reports.MapGet("/stock-movements/csv", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            Guid? productId,
            Guid? branchId,
            GetStockMovementReportService svc,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var fromDate, out var toDate) is { } bad)
            {
                return bad;
            }

            var r = await svc.ExecuteAsync(
                fromDate,
                toDate,
                tz ?? "Europe/Istanbul",
                productId,
                branchId,
                cashSessionId,
                ct);

            // One CSV row per movement; the timestamp is written as the UTC value the service
            // returns.
            return r.Match(r => CsvBuilder.File(
                $"rapor-stock-movements-{FileTag(from, cashSessionId)}.csv",
                ["Tarih", "Ürün", "Tip", "Miktar", "Birim Maliyet", "Referans Belge"],
                r.Movements.Select(x => (IReadOnlyList<object?>)new object?[]
                {
                    x.OccurredAtUtc, x.ProductName, x.Type, x.Quantity,
                    x.UnitCost, x.RefDocumentType,
                })));
        });

        // Tarih aralığındaki şube-bazlı ciro özeti.
        reports.MapGet("/branches-summary", async (
            string from,
            string to,
            string? tz,
            Guid? cashSessionId,
            IUnitOfWork uow,
            IReportingRepository repo,
            ReportPeriodResolver periods,
            CancellationToken ct) =>
        {
            if (ParseRangeOrProblem(from, to, cashSessionId, out var f, out var t) is { } bad)
            {
                return bad;
            }

            // A read-committed unit of work is opened so the period lookup and the summary query
            // run inside the same transaction.
            await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            try
            {
                // ResolveAsync turns local dates and the time zone, or the cash session, into a
                // UTC window.
                var window = await periods.ResolveAsync(
                    f,
                    t,
                    tz ?? "Europe/Istanbul",
                    branchId: null,
                    cashSessionId,
                    access: null,
                    ct);
                // A failed resolution is turned into a problem response; the finally block still
                // rolls back the transaction.
                if (window.IsFailure)
                {
                    return ResultProblemMapper.ToProblem(window.Error);
                }

                // The repository is queried with the resolved UTC bounds and the session id the
                // window carries, not the raw query values.
                var rows = await repo.GetBranchSalesSummaryAsync(
                    window.Value.StartUtc,
                    window.Value.EndUtc,
                    window.Value.CashSessionId,
                    ct);
                // Rows are projected to response records and materialized with ToList before the
                // transaction closes.
                return Results.Ok(rows.Select(b =>
                    new BranchSalesSummaryResponse(
                        b.BranchId, b.BranchCode, b.BranchName,
                        b.SalesCount, b.Revenue)).ToList());
            }
            finally
            {
                // The transaction is always rolled back, on success and on failure alike, since
                // nothing here writes.
                await uow.RollbackAsync(ct);
            }
        });

        // Shift list for a date range; it has no session mode, so the dates are always required.
        reports.MapGet(
            "/shifts",
            async (
                string from,
                string to,
                string? tz,
                Guid? branchId,
                ICurrentUser user,
                ListShiftsReportService svc,
                CancellationToken ct) =>
            {
                // Null session id means from and to must both parse or the request gets a 400.
                if (ParseRangeOrProblem(from, to, null, out var fromDate, out var toDate) is { } bad)
                {
                    return bad;
                }

                // The caller's identity decides whether shifts of other users are visible, through
                // ShiftAccessOf.
                var r = await svc.ExecuteAsync(
                    fromDate,
                    toDate,
                    tz ?? "Europe/Istanbul",
                    branchId,
                    ShiftAccessOf(user),
                    ct);

                return r.Match(
                    onSuccess: dto => Results.Ok(dto));
            });

        // Low-stock list; it takes no dates, only an optional branch.
        reports.MapGet("/low-stock", async (
            Guid? branchId,
            Pellenex.Application.Services.Inventory.ListLowStockService svc,
            CancellationToken ct) =>
        {
            var r = await svc.ExecuteAsync(branchId, ct);

            return r.Match(rows => Results.Ok(rows.Select(x =>
                new LowStockResponse(
                    x.ProductId,
                    x.ProductName,
                    x.Quantity,
                    x.ReorderLevel)).ToList()));
        });

        // These routes are mapped on app, not on the reports group, so the group's authorization,
        // license and capability requirements set above are not attached to them by this group.
        app.MapServiceReportEndpoints();
        return app;
    }

    // Raporu görüntüleyen kişiden gelen bakış açısı; report.read yetkisi şube kapsamını atlar.
    private static ShiftAccess ShiftAccessOf(ICurrentUser user) =>
        new(
            UserId: user.UserId,
            CanReadOthers: user.Role.HasValue
                && Capabilities.Has(user.Role.Value, "report.read"));

    // Cash session modunda kasa vardiyasının tarih aralığı bilinmez → filtre atlanır, tarih parse'ı gerekmez.
    internal static IResult? ParseOrProblem(string date, Guid? cashSessionId, out DateOnly day)
    {
        if (cashSessionId.HasValue)
        {
            // In session mode the day is today's UTC date only to satisfy the out parameter; the
            // date text is never parsed.
            day = DateOnly.FromDateTime(DateTime.UtcNow);
            return null;
        }

        // DateOnly.TryParse uses the current culture; on failure the problem details echo the raw
        // input in the message.
        return !DateOnly.TryParse(date, out day)
            ? Results.Problem("Geçersiz tarih: " + date, statusCode: StatusCodes.Status400BadRequest,
                title: "Validation failed", type: "validation")
            : null;
    }

    /// <summary>
    /// Same contract as ParseOrProblem, for a from/to pair; it does not check that from is on or
    /// before to.
    /// </summary>
    internal static IResult? ParseRangeOrProblem(string from, string to, Guid? cashSessionId, out DateOnly fromDate, out DateOnly toDate)
    {
        // Both outputs are assigned up front because the short-circuit below may skip the second
        // TryParse, and out parameters must be set on every path.
        fromDate = default;
        toDate = default;
        if (cashSessionId.HasValue)
        {
            fromDate = toDate = DateOnly.FromDateTime(DateTime.UtcNow);
            return null;
        }

        // If from fails, to is not parsed at all; either failure gives one 400 that quotes both
        // inputs as "from..to".
        return !(DateOnly.TryParse(from, out fromDate) && DateOnly.TryParse(to, out toDate))
            ? Results.Problem("Geçersiz tarih aralığı: " + from + ".." + to, statusCode: StatusCodes.Status400BadRequest,
                title: "Validation failed", type: "validation")
            : null;
    }

    /// <summary>
    /// The "N" format yields 32 hex digits without hyphens, so a session id beginning 1a2b3c4d
    /// gives the tag "vardiya-1a2b3c4d".
    /// </summary>
    internal static string FileTag(string from, Guid? cashSessionId) =>
        cashSessionId.HasValue ? "vardiya-" + cashSessionId.Value.ToString("N").Substring(0, 8) : from ?? "";
}
