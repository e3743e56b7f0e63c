/*
 * Builds the shift list report for a local date range. ExecuteAsync limits a caller who cannot
 * read others' shifts to their own user id. It then opens a read-committed unit of work, turns the
 * local dates into a UTC window through the period resolver, and loads rows from the reporting
 * repository. Each row is mapped through ToDto. The finally block rolls the transaction back on
 * every path, including success, so nothing is committed. Unexpected exceptions are logged and
 * returned as a generic failure.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// `/raporlar/vardiyalar` listesi. Kapalı vardiyaların beklenen nakdi kendi kolonundan okunur,
/// açık olanlarınki o anki toplamlardan hesaplanır.
/// </summary>
public sealed class ListShiftsReportService
{
    private readonly IUnitOfWork uow;
    private readonly IReportingRepository reporting;
    private readonly ReportPeriodResolver periods;
    private readonly ILogger<ListShiftsReportService> logger;

    public ListShiftsReportService(IUnitOfWork uow, IReportingRepository reporting, ReportPeriodResolver periods, ILogger<ListShiftsReportService> logger)
    {
        this.uow = uow;
        this.reporting = reporting;
        this.periods = periods;
        this.logger = logger;
    }

    public async Task<Result<ShiftListReportDto>> ExecuteAsync(DateOnly fromLocal, DateOnly toLocal, string? timezoneId, Guid? branchId, ShiftAccess access, CancellationToken ct = default)
    {
        // With read-others rights, cashierId stays null and the repository gets no cashier filter;
        // otherwise it is the caller's own UserId.
        Guid? cashierId = access.CanReadOthers ? null : access.UserId ?? null;
        // A restricted caller without a user id is refused before any transaction is opened.
        if (!access.CanReadOthers && cashierId is null)
        {
            return Result.Failure<ShiftListReportDto>(Error.Forbidden("Yalnız kendi vardiyanızın ya da kasanızın vardiyasının özetini görebilirsiniz."));
        }

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A failed resolution returns its error as-is, and the finally block still rolls back.
            var window = await periods.ResolveAsync(fromLocal, toLocal, timezoneId, branchId, null, null, ct).ConfigureAwait(false);
            if (window.IsFailure)
            {
                return Result.Failure<ShiftListReportDto>(window.Error);
            }

            var period = window.Value;

            var rows = await reporting.ListShiftsAsync(period.StartUtc, period.EndUtc, branchId, cashierId, ct).ConfigureAwait(false);
            var items = rows.Select(ToDto).ToList();

            return Result.Success(new ShiftListReportDto(period.FromLocal, period.ToLocal, period.TimezoneId, period.BusinessDayStartMinutes, items));
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Vardiya listesi üretilirken hata: {From}-{To}", fromLocal, toLocal);
            return Result.Failure<ShiftListReportDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    internal static ShiftListItemDto ToDto(ShiftListRow x)
    {
        // Only the DateTimeKind is set to Utc; the clock value itself is not converted.
        DateTime? closedAt = x.ClosedAtUtc is { } utc ? DateTime.SpecifyKind(utc, DateTimeKind.Utc) : null;
        // A stored ExpectedCash is used as-is. When it is null, the amount is derived from the
        // shift's running totals, e.g. opening 100 + cash 500 + cash-in 50 - cash refund 20 -
        // cash-out 30 + adjustment 0 = 600.
        decimal expected = x.ExpectedCash ?? x.OpeningCash + x.CashAmount + x.CashInAmount - x.CashRefundAmount - x.CashOutAmount + x.DrawerAdjustment;
        return new ShiftListItemDto(
            x.Id,
            x.CashierId,
            x.CashierName,
            x.TerminalId,
            x.TerminalCode,
            DateTime.SpecifyKind(x.OpenedAtUtc, DateTimeKind.Utc),
            closedAt,
            IsOpen: x.ClosedAtUtc is null,
            x.SalesCount,
            x.GrossSales,
            x.CashAmount,
            x.CardAmount,
            x.CreditAmount,
            x.OtherAmount,
            x.RefundAmount,
            x.OpeningCash,
            expected,
            x.ClosingCashCounted,
            x.Variance,
            x.AutoClosed,
            x.CountedLaterAtUtc is { } later ? DateTime.SpecifyKind(later, DateTimeKind.Utc) : null);
    }
}
