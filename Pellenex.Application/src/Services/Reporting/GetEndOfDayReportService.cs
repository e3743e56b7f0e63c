/*
 * Builds a daily end-of-day report for one local business date. ExecuteAsync opens a
 * read-committed unit of work, asks ReportPeriodResolver for that date's UTC window and loads the
 * raw rows from the reporting repository. It then passes them to the static Build, which produces
 * ledger lines, summary totals, per-cashier rows, tax, shift, terminal, tip and foreign-cash
 * sections. SplitRefund divides each refund into cash, card and account shares, and both the
 * summary and the cashier rows use it. The transaction is rolled back in finally on every path,
 * and nothing is committed.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Gün sonu raporu: belirtilen iş günü için nakit / kart / veresiye / iade özeti,
/// veresiye tahsilatları, vergi oranı kırılımı, vardiya mutabakatı.
/// </summary>
public sealed class GetEndOfDayReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IReportingRepository _reporting;
    private readonly ILogger<GetEndOfDayReportService> _logger;
    /// <summary>
    /// Falls back to ReportPeriodResolver.Default when the constructor gets null.
    /// </summary>
    private readonly ReportPeriodResolver _periods;

    public GetEndOfDayReportService(
        IUnitOfWork uow, IReportingRepository reporting,
        ILogger<GetEndOfDayReportService> logger,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _reporting = reporting;
        _logger = logger;
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    public async Task<Result<EndOfDayReportDto>> ExecuteAsync(
        DateOnly date, string timezoneId, Guid? branchId = null, Guid? terminalId = null, CancellationToken ct = default)
    {
        // BeginAsync sits outside the try, so if it throws, the finally rollback is not reached.
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // The same date is passed as start and end, so the window covers that single business
            // day in timezoneId; terminalId is not part of window resolution.
            var window = await _periods.ResolveAsync(date, date, timezoneId, branchId, null, null, ct)
                .ConfigureAwait(false);
            // A resolver failure is returned as is, with no logging; the finally rollback still
            // runs.
            if (window.IsFailure)
                return Result.Failure<EndOfDayReportDto>(window.Error);
            var w = window.Value;

            // terminalId filters only here, in the data query.
            var d = await _reporting.GetEndOfDayAsync(w.StartUtc, w.EndUtc, branchId, terminalId, ct).ConfigureAwait(false);
            return Result.Success(Build(date, w.StartUtc, w.EndUtc, w.TimezoneId, d));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Gün sonu raporu üretilirken hata: {Date}", date);
            return Result.Failure<EndOfDayReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Ham sorgu verisinden raporu kurar (test edilebilir).</summary>
    public static EndOfDayReportDto Build(
        DateOnly date, DateTime startUtc, DateTime endUtc, string tz, EndOfDayData d)
    {
        // ---- hareket defteri ----
        var lines = new List<EndOfDayLineDto>();
        // A sale's ledger amount is the sum of all four tenders; partial-collection sales get a
        // suffix on the label.
        foreach (var s in d.Sales)
        {
            lines.Add(new EndOfDayLineDto(
                DateTime.SpecifyKind(s.AtUtc, DateTimeKind.Utc),
                s.Number, s.CashierName, s.Place,
                s.IsPartial ? PaymentLabel(s) + " (kısmi tahsilat)" : PaymentLabel(s),
                s.Cash + s.Card + s.OnAccount + s.Other, false, null, null, s.Id, false));
        }
        foreach (var r in d.Refunds)
        {
            // Refunds go on the ledger as negative amounts, and an empty OriginalSaleId becomes
            // null.
            lines.Add(new EndOfDayLineDto(
                DateTime.SpecifyKind(r.AtUtc, DateTimeKind.Utc),
                r.Number, r.CashierName, null, RefundLabel(r),
                -r.Amount, true, r.OriginalNumber, r.Reason,
                r.OriginalSaleId == Guid.Empty ? null : r.OriginalSaleId, false));
        }
        // Collections may be null; any method other than "Card" is labelled as cash.
        foreach (var c in d.Collections ?? Array.Empty<EndOfDayCollectionRow>())
        {
            lines.Add(new EndOfDayLineDto(
                DateTime.SpecifyKind(c.AtUtc, DateTimeKind.Utc),
                "Tahsilat", c.CashierName, c.CustomerName,
                c.Method == "Card" ? "Kart" : "Nakit", c.Amount, false,
                null, c.Note, null, true));
        }
        // List.Sort is not stable, so lines with equal timestamps can come out in any relative
        // order.
        lines.Sort((a, b) => a.AtUtc.CompareTo(b.AtUtc));

        // ---- totals ----
        var refundTotal = d.Refunds.Sum(r => r.Amount);
        var salesTotal = d.Sales.Sum(s => s.Cash + s.Card + s.OnAccount + s.Other);
        // Each tuple holds the cash (Line1), card (Line2) and account (Line3) shares of one
        // refund.
        var dayRefunds = d.Refunds.Select(SplitRefund).ToList();
        var refundCash = dayRefunds.Sum(x => x.Line1);
        var refundCard = dayRefunds.Sum(x => x.Line2);
        var refundedAccount = dayRefunds.Sum(x => x.Line3);
        var grossCash = d.Sales.Sum(s => s.Cash);
        var grossCard = d.Sales.Sum(s => s.Card);
        var tips = d.Tips ?? Array.Empty<EndOfDayTipRow>();
        // The no-shift expected cash below subtracts the TRY tendered for foreign cash. For
        // example, opening 500, cash sales 1200, cash refunds 100, cash in 50, cash out 20 and
        // cash tips 30 give 1660. With shifts, each terminal contributes the ExpectedCash of its
        // latest-opened shift, and null counts as 0.
        var foreign = d.ForeignCash ?? Array.Empty<ForeignCashRow>();

        // ---- SHIFT RECONCILIATION ----
        // Vardiya yoksa beklenen nakit gün hareketlerinden hesaplanır (bahşiş ve yabancı para
        // ekleri/kesintileri de kasadadır); vardiya varsa her terminalin son vardiyasının
        // beklenen nakdi toplanır.
        var expectedCash = d.Shifts.Count == 0
            ? d.OpeningCash + grossCash - refundCash
                + d.CashIn - d.CashOut + tips.Sum(t => t.Cash) - foreign.Sum(f => f.TenderedTry)
            : d.Shifts.GroupBy(s => s.TerminalId)
                .Sum(g => g.OrderBy(s => s.OpenedAtUtc).Last().ExpectedCash ?? 0m);

        // Gün içinde sayımla kapanan vardiyalar ("vardiya özeti" kolonuyla uyumlu)
        var closedShifts = d.Shifts
            .Where(s => s.CountedCash != null && s.ClosedAtUtc is { } z
                        && z >= startUtc && z < endUtc)
            .ToList();

        // Arguments are positional, so their order must match the DTO. Closed-shift variance uses
        // the stored Variance, or else counted minus expected; closedShifts only holds shifts with
        // counted cash.
        var summary = new EndOfDaySummaryDto(
            grossCash, grossCard,
            d.Sales.Sum(s => s.OnAccount), d.Sales.Sum(s => s.Other),
            refundTotal, salesTotal - refundTotal,
            d.Sales.Count(s => !s.IsPartial), d.Refunds.Count,
            refundCash, refundCard,
            refundedAccount,
            d.OpeningCash,
            grossCash - refundCash,                                   // net nakit: kart iadesi hariç
            grossCard - refundCard
                + d.CustomerCollectionCard + d.GiftCardLoadCard,      // net kart: nakit iadesi hariç + tahsilat + hediye kartı
            expectedCash,
            d.CashIn,
            d.CashOut,
            d.CustomerCollectionCash,
            d.CustomerCollectionCard,
            closedShifts.Sum(s => s.ExpectedCash ?? 0m),
            closedShifts.Sum(s => s.CountedCash ?? 0m),
            closedShifts.Sum(s => s.Variance ?? (s.CountedCash!.Value - (s.ExpectedCash ?? 0m))),
            d.GiftCardLoadCash,
            d.GiftCardLoadCard,
            d.GiftCardSpent);

        // Cashier names come only from sales and refunds, so someone who only took collections
        // gets no row; names are matched by exact string equality.
        var cashierNames = d.Sales.Select(s => s.CashierName)
            .Concat(d.Refunds.Select(r => r.CashierName)).Distinct();
        var cashiers = cashierNames.Select(name =>
        {
            var sales = d.Sales.Where(s => s.CashierName == name).ToList();
            var refunds = d.Refunds.Where(r => r.CashierName == name).ToList();
            var gross = sales.Sum(s => s.Cash);
            var card = sales.Sum(s => s.Card);
            var account = sales.Sum(s => s.OnAccount + s.Other);
            var refTotal = refunds.Sum(r => r.Amount);
            var split = refunds.Select(SplitRefund).ToList();
            // Total is cash + card + account/other − refunds. For example, 300 + 200 + 50 − 40 =
            // 510. Rows are ordered by this Total, highest first.
            return new EndOfDayCashierRowDto(
                name,
                sales.Count(s => !s.IsPartial),
                gross, card, account, refTotal,
                gross + card + account - refTotal,
                split.Sum(x => x.Line1), split.Sum(x => x.Line2));
        })
        .OrderByDescending(c => c.Total)
        .ToList();

        // Tax rates whose base and tax are both zero are dropped.
        var tax = d.Tax.Where(t => t.Base != 0 || t.Tax != 0)
            .Select(t => new EndOfDayTaxRowDto(t.Rate, t.Base, t.Tax))
            .ToList();

        // The last flag is true only for a shift that was auto-closed without a cash count.
        var shifts = d.Shifts.Select(s => new EndOfDayShiftRowDto(
                s.Id, s.TerminalName, s.CashierName,
                DateTime.SpecifyKind(s.OpenedAtUtc, DateTimeKind.Utc),
                s.ClosedAtUtc is { } z ? DateTime.SpecifyKind(z, DateTimeKind.Utc) : null,
                s.ExpectedCash, s.CountedCash, s.Variance,
                s.AutoClosed && s.CountedCash == null))
            .ToList();

        var terminals = d.Terminals
            .Select(t => new EndOfDayTerminalDto(t.Id, t.Name))
            .ToList();

        var tipsTotal = new EndOfDayTipsDto(
            tips.Sum(t => t.Cash),
            tips.Sum(t => t.Card),
            tips.Select(t => new EndOfDayTipRowDto(t.UserId, t.UserName, t.Cash, t.Card, t.Count)).ToList());

        // Converts each foreign-cash row via ToForeignDto; a null list gives an empty result.
        var foreignCash = foreign.Select(ToForeignDto).ToList();

        return new EndOfDayReportDto(date, DateTime.SpecifyKind(startUtc, DateTimeKind.Utc),
                                     DateTime.SpecifyKind(endUtc, DateTimeKind.Utc), tz,
                                     summary, tax, cashiers, shifts, lines, terminals, tipsTotal, foreignCash);
    }

    /// <summary>
    /// Copies currency, amount, applied TRY and tendered TRY into the DTO one to one.
    /// </summary>
    internal static ForeignCashDto ToForeignDto(ForeignCashRow f) =>
        new(f.Currency, f.Amount, f.AppliedTry, f.TenderedTry);

    /// <summary>
    /// Bir iadenin nakit / kart / hesap paylarını döndürür. Hesaba yazılan kısım önce ayrılır;
    /// iade yöntemi belirsizse kalan kısmın kayıtlı nakit tutarı kadarı nakde, artanı hesaba düşer.
    /// </summary>
    private static (decimal Line1, decimal Line2, decimal Line3) SplitRefund(EndOfDayRefundRow r)
    {
        // Hesap (veresiye) iadesi: hesaptan düştü, banka hareketi yok
        var account = Math.Min(r.AccountAmount, r.Amount);
        // The account share is capped at the refund amount, so cashPart is never negative.
        var cashPart = r.Amount - account;          // hesaptan karşılanmayan kısım fiziksel para/kart
        // For an unknown method, with Amount 100, AccountAmount 30 and CashAmount 50, account is
        // 30 and cashPart 70. The cash share is then min(50, 70) = 50 and the account share 30 +
        // max(0, 20) = 50. The card share for an unknown method is always 0.
        return r.RefundMethod switch
        {
            "Card" => (0m, cashPart, account),
            "Cash" => (cashPart, 0m, account),
            _ => (Math.Min(r.CashAmount, cashPart), 0m, account + Math.Max(0m, cashPart - r.CashAmount)),
        };
    }

    /// <summary>
    /// An unknown method is labelled as a cash refund if any CashAmount was recorded, otherwise as
    /// an on-account refund; AccountAmount is not checked.
    /// </summary>
    private static string RefundLabel(EndOfDayRefundRow r) => r.RefundMethod switch
    {
        "Card" => "Kart iade",
        "Cash" => "Nakit iade",
        _ when r.CashAmount > 0 => "Nakit iade",
        _ => "Veresiye iade",
    };

    /// <summary>
    /// Joins the non-zero tenders with "+", for example "Nakit+Kart". Other uses OtherNames
    /// verbatim when it is present, and "-" means every tender was zero.
    /// </summary>
    private static string PaymentLabel(EndOfDaySaleRow s)
    {
        var parts = new List<string>();
        if (s.Cash != 0) parts.Add("Nakit");
        if (s.Card != 0) parts.Add("Kart");
        if (s.OnAccount != 0) parts.Add("Veresiye");
        if (s.Other != 0) parts.Add(string.IsNullOrWhiteSpace(s.OtherNames) ? "Diğer" : s.OtherNames!);
        return parts.Count == 0 ? "-" : string.Join("+", parts);
    }

    /// <summary>
    /// Only relabels Kind as UTC; the clock value is not converted.
    /// </summary>
    internal static DateTime AsUtc(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc);
}
