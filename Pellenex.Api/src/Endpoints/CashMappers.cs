/*
 * Converts cash and reporting DTOs into API response records through extension methods, each a
 * positional field-for-field copy with nested items projected into their own response types; no
 * state is shared.
 */
using Pellenex.Api.Contracts.Dto;
using Pellenex.Application.Services.Cash;
using Pellenex.Application.Services.Reporting;

namespace Pellenex.Api.Endpoints;

internal static class CashMappers
{
    /// <summary>
    /// Arguments are positional, so their order must match the response constructor, and two
    /// swapped amounts of the same type would still compile; a null ForeignCash becomes an empty
    /// list.
    /// </summary>
    public static ShiftSummaryResponse ToResponse(this ShiftSummaryDto d) => new(
        d.SessionId, d.CashierId, d.CashierName, d.TerminalCode, d.OpenedAtUtc, d.ClosedAtUtc,
        d.OpeningCash, d.SalesCount, d.RefundCount,
        d.TotalRevenue, d.CashAmount, d.CardAmount, d.CreditAmount, d.RefundAmount,
        d.ExpectedCash, d.ClosingCashCounted, d.Variance, d.Note, d.OtherAmount,
        d.AutoClosed, d.CountedLaterAtUtc,
        d.CashInAmount, d.CashOutAmount,
        d.CustomerCollectionCash, d.CustomerCollectionCard,
        d.CashTipAmount, d.CardTipAmount,
        (d.ForeignCash ?? Array.Empty<ForeignCashDto>())
            .Select(f => new ForeignCashResponse(f.Currency, f.Amount, f.AppliedTry, f.TenderedTry)).ToList(),
        d.GiftCardLoadCash,
        d.GiftCardLoadCard,
        d.GiftCardSpent);

    /// <summary>
    /// HasWarnings is copied as given, not recomputed from the counts.
    /// </summary>
    public static ShiftCloseWarningsResponse ToResponse(this ShiftCloseWarningsDto w) => new(
        w.HasWarnings, w.OpenTableSaleCount, w.OpenTableNames,
        w.PartiallyPaidOpenSaleCount, w.PartiallyPaidAmount,
        w.FailedPrintJobCount, w.UncertainPrintJobCount);

    /// <summary>
    /// ToList materializes the hourly buckets and top products so the response holds fixed lists
    /// rather than deferred queries.
    /// </summary>
    public static DailyReportResponse ToResponse(this DailyReportDto d) => new(
        d.Date, d.TimezoneId,
        d.TotalRevenue, d.YesterdayRevenue, d.AvgBasket, d.SalesCount, d.OpenTableCount,
        d.PendingTableRevenue, d.CreditOutstanding, d.CreditCustomerCount,
        d.CashSplit, d.CardSplit, d.CreditSplit,
        d.Hourly.Select(h => new HourBucketResponse(h.Hour, h.Revenue, h.Sales)).ToList(),
        d.TopProducts.Select(t => new TopProductResponse(t.Name, t.Quantity, t.Revenue)).ToList());
}
