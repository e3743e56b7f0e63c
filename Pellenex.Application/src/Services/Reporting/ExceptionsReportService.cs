/*
 * Builds an exceptions and controls report for one branch and period. ExecuteAsync checks the two
 * minute thresholds, turns a date range or cash session into a UTC window, and reads eight row
 * lists from the report repository inside one read-only transaction. It then passes those lists to
 * Build. Build is static and reads no repository or clock of its own, so rows can be fed to it
 * directly. It produces item lists, grouped summaries, a per-user tally and a count summary, and
 * when user detail is off it blanks names and most user IDs out of the output.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

/// <summary>Exceptions & Controls report (PRD_10 6.1.15): voids, comps, waste, approvals, reprints, slow prep, late orders, long table visits, price overrides, drawer opens, per-user counts.</summary>
public sealed class ExceptionsReportService
{
    /// <summary>
    /// These defaults apply when the caller passes null: preparation counts as slow past 20
    /// minutes, and a table visit counts as long past 180 minutes (three hours).
    /// </summary>
    public const int DefaultPrepThresholdMinutes = 20;
    public const int DefaultOpenThresholdMinutes = 180;

    private readonly IUnitOfWork _uow;
    private readonly IServiceReportRepository _report;
    private readonly IClock _clock;
    private readonly ReportPeriodResolver _periods;

    public ExceptionsReportService(IUnitOfWork uow, IServiceReportRepository report, IClock clock,
        ReportPeriodResolver? periods = null) =>
        (_uow, _report, _clock, _periods) = (uow, report, clock, periods ?? ReportPeriodResolver.Default);

    /// <summary>
    /// The period may pick a date range or a single cash session (<paramref name="cashSessionId"/>).
    /// </summary>
    public async Task<Result<ExceptionsReportView>> ExecuteAsync(
        DateOnly from, DateOnly to, string? timezoneId,
        int? prepThresholdMin, int? openThresholdMin,
        Guid? branchId, bool includeUserDetail, CancellationToken ct = default, Guid? cashSessionId = null)
    {
        var prepThreshold = prepThresholdMin ?? DefaultPrepThresholdMinutes;
        var openThreshold = openThresholdMin ?? DefaultOpenThresholdMinutes;
        // The prep threshold may be at most 1440 minutes (one day) and the open threshold at most
        // 10080 (one week). Both are checked before the transaction starts, so a rejected request
        // reads no data.
        if (prepThreshold is < 1 or > 1440 || openThreshold is < 1 or > 10080)
            return Result.Failure<ExceptionsReportView>(Error.Validation(
                "Eşik değerleri geçersiz: hazırlık eşiği 1-1440 dk, açık masa eşiği 1-10080 dk olmalıdır."));

        // Repeatable read keeps rows that have already been read stable while the eight queries
        // below run one after another.
        await _uow.BeginAsync(IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            // If the period cannot be resolved, the method returns here, and the finally block
            // still rolls back.
            var window = await _periods.ResolveAsync(from, to, timezoneId, branchId, cashSessionId, null, ct).ConfigureAwait(false);
            if (window.IsFailure) return Result.Failure<ExceptionsReportView>(window.Error);
            var period = Result.Success(ServiceTimesReportService.ToPeriodRange(window.Value));
            var (fromUtc, toUtc) = (period.Value.StartUtc, period.Value.EndUtc);

            // All eight lists use the same UTC window and branch filter, so the report's blocks
            // describe the same slice of time.
            var adjustments = await _report.ListAdjustmentsAsync(fromUtc, toUtc, branchId, ct).ConfigureAwait(false);
            var approvals = await _report.ListUsedApprovalsAsync(fromUtc, toUtc, branchId, ct).ConfigureAwait(false);
            var reprints = await _report.ListReprintsAsync(fromUtc, toUtc, branchId, ct).ConfigureAwait(false);
            var items = await _report.ListItemTimingsAsync(fromUtc, toUtc, branchId, null, ct).ConfigureAwait(false);
            var orders = await _report.ListOrderTimingsAsync(fromUtc, toUtc, branchId, ct).ConfigureAwait(false);
            var visits = await _report.ListTableVisitsAsync(fromUtc, toUtc, branchId, ct).ConfigureAwait(false);
            var overrides = await _report.ListPriceOverridesAsync(fromUtc, toUtc, branchId, ct).ConfigureAwait(false);
            var drawerOpens = await _report.ListDrawerOpensAsync(fromUtc, toUtc, branchId, ct).ConfigureAwait(false);

            // The current time is read once and passed in, so every visit that is still open is
            // measured against the same instant.
            var view = Build(period.Value, prepThreshold, openThreshold, includeUserDetail, _clock.UtcNow,
                adjustments, approvals, reprints, items, orders, visits, overrides, drawerOpens);
            return Result.Success(view);
        }
        finally
        {
            // Rollback runs on success, on the early return and on exceptions alike. The
            // transaction only reads, so nothing is ever committed.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the view purely from the rows passed in. drawerOpenRows may be null and is then
    /// treated as an empty list.
    /// </summary>
    public static ExceptionsReportView Build(
        PeriodRange period, int prepThreshold, int openThreshold, bool includeUserDetail, DateTime nowUtc,
        IReadOnlyList<AdjustmentExceptionRow> adjustments, IReadOnlyList<ApprovalExceptionRow> approvals,
        IReadOnlyList<ReprintExceptionRow> reprints, IReadOnlyList<ServiceItemTimingRow> items,
        IReadOnlyList<OrderTimingRow> orders, IReadOnlyList<TableVisitTimingRow> visits,
        IReadOnlyList<PriceOverrideRow> overrides, IReadOnlyList<DrawerOpenRow>? drawerOpenRows = null)
    {
        drawerOpenRows ??= Array.Empty<DrawerOpenRow>();
        // Drawer user IDs are a non-nullable Guid, so a hidden user shows as Guid.Empty here
        // rather than null.
        var drawerItems = drawerOpenRows.Select(d => new DrawerOpenExceptionItem(d.Id, d.OpenedAtUtc, d.Reason, d.Note,
            includeUserDetail ? d.UserId : Guid.Empty, includeUserDetail ? d.UserName : null, d.TerminalName)).ToList();

        // This local mapper is shared by voids and comps. The approved flag is computed from
        // ApprovedBy before masking, so it stays true even when the approver's ID and name are
        // hidden.
        AdjustmentExceptionItem Item(AdjustmentExceptionRow a) => new(a.AdjustmentId, a.CreatedAtUtc, a.SaleId, a.SaleNumber ?? "",
            a.TableName, a.ProductName, a.Quantity, a.Amount, a.ReasonCode, ReasonCodeLabels.Label(a.ReasonCode, a.ReasonName), a.ReasonText,
            a.KitchenStage, ServiceStages.IsAfterPrep(a.KitchenStage) ? "AfterPrep" : "BeforePrep", a.StockDisposition, a.ApprovedBy is not null,
            a.ActorUserId, includeUserDetail ? a.ActorName : null, includeUserDetail ? a.ApprovedBy : null, includeUserDetail ? a.ApprovedByName : null);
        // Kind is matched as an exact, case-sensitive string; rows of any other kind appear in
        // neither list.
        var voids = adjustments.Where(a => a.Kind == "Void").Select(Item).ToList();
        var comps = adjustments.Where(a => a.Kind == "Comp").Select(Item).ToList();
        // Waste means voids whose stock was consumed. They are grouped by reason code, with a row
        // count and summed quantity per group, and the label comes from the group's first row.
        // Equal counts are sorted by ordinal reason code, so two codes with 3 rows each appear in
        // code order.
        var waste = adjustments.Where(a => a.Kind == "Void" && a.StockDisposition == "Consumed")
            .GroupBy(a => a.ReasonCode)
            .Select(g => new WasteReasonSummary(g.Key, ReasonCodeLabels.Label(g.Key, g.First().ReasonName), g.Count(), g.Sum(a => a.Quantity)))
            .OrderByDescending(w => w.Count).ThenBy(w => w.ReasonCode, StringComparer.Ordinal).ToList();

        var approvalItems = approvals.Select(a => new ApprovalExceptionItem(a.ApprovalId, a.UsedAtUtc, a.Capability,
            ServiceStages.CapabilityLabel(a.Capability), a.SaleId, a.SaleNumber,
            includeUserDetail ? a.ApproverUserId : null, includeUserDetail ? a.ApproverName : null,
            includeUserDetail ? a.RequestedBy : null, includeUserDetail ? a.RequestedByName : null)).ToList();
        // Counts used approvals per capability, ordered the same way as waste: by count
        // descending, then by ordinal capability.
        var approvalsByCapability = approvals.GroupBy(a => a.Capability)
            .Select(g => new ApprovalCapabilityCount(g.Key, ServiceStages.CapabilityLabel(g.Key), g.Count()))
            .OrderByDescending(c => c.Count).ThenBy(c => c.Capability, StringComparer.Ordinal).ToList();

        var reprintItems = reprints.Select(r => new ReprintExceptionItem(r.PrintJobId, r.CreatedAtUtc, r.Kind,
            r.StationCode, r.TicketNumber, r.Reason, r.CopyNumber,
            includeUserDetail ? r.CreatedBy : null, includeUserDetail ? r.CreatedByName : null)).ToList();

        // Prep is nullable, and a null compares false, so items without a measurable prep time
        // drop out. The test is strict: with a threshold of 20, a 20-minute item is left out and a
        // 20.4-minute item is kept. The ! on the start and ready times relies on a prep value
        // implying both are set.
        var slow = items.Select(i => (Item: i, Prep: ServiceTimeCalculator.Prep(i)))
            .Where(x => x.Prep > prepThreshold)
            .OrderByDescending(x => x.Prep)
            .Select(x => new SlowPreparationItem(x.Item.KitchenItemId, x.Item.ProductName,
                x.Item.StationName ?? x.Item.StationCode, x.Item.TicketNumber, x.Item.TableName,
                x.Item.StartedAtUtc!.Value, x.Item.ReadyAtUtc!.Value, DurationStats.Round(x.Prep!.Value))).ToList();

        // A lifted comparison is false when either the ready or the promised time is null, so only
        // orders with both times can be late. Promised at 12:00 and ready at 12:17:30 gives 17.5
        // minutes before rounding. The longest delay is listed first.
        var late = orders.Select(o => (Order: o, Ready: ServiceTimeCalculator.OrderReady(o)))
            .Where(x => x.Ready.ReadyUtc > x.Order.PromisedReadyAtUtc)
            .Select(x => new
            {
                x.Order,
                x.Ready,
                delayMinutes = DurationStats.Round((x.Ready.ReadyUtc!.Value - x.Order.PromisedReadyAtUtc!.Value).TotalMinutes),
            })
            .OrderByDescending(x => x.delayMinutes)
            .Select(x => new LateOrderItem(x.Order.SaleId, x.Order.OrderNo, x.Order.ServiceType,
                ServiceStages.ServiceTypeLabel(x.Order.ServiceType), x.Order.PromisedReadyAtUtc!.Value,
                x.Ready.ReadyUtc!.Value, x.delayMinutes, x.Ready.Source)).ToList();

        // Visits that are still open are measured up to now.
        var longOpen = visits.Select(v => (Visit: v, Minutes: DurationStats.Minutes(v.OpenedAtUtc, v.ClosedAtUtc ?? nowUtc)))
            .Where(x => x.Minutes > openThreshold)
            .OrderByDescending(x => x.Minutes)
            .Select(x => new
            {
                v = x.Visit,
                minutes = DurationStats.Round(x.Minutes!.Value)
            })
            .Select(x => new LongOpenTableItem(x.v.VisitId, x.v.TableName, x.v.OpenedAtUtc, x.v.ClosedAtUtc,
                x.v.ClosedAtUtc == null, x.minutes, x.v.GuestCount,
                includeUserDetail ? x.v.WaiterUserId : null, includeUserDetail ? x.v.WaiterName : null)).ToList();

        // The price difference is unit price minus list price, and null when there is no list
        // price. An item sold at 45 against a list price of 50 gives -5.
        var priceOverrides = overrides.Select(o => new PriceOverrideItem(o.SaleItemId, o.CreatedAtUtc, o.SaleId,
            o.SaleNumber, o.ProductName, o.Quantity, o.UnitPrice, o.ListPrice,
            includeUserDetail ? o.CashierId : null, includeUserDetail ? o.CashierName : null,
            o.IsEstimated, o.ListPrice is null ? null : o.UnitPrice - o.ListPrice.Value)).ToList();

        // When user detail is off, this list stays empty.
        var users = new List<ExceptionUserRow>();
        if (includeUserDetail)
        {
            // One row per user across all control blocks.
            var names = new Dictionary<Guid, string>();
            // The order of these loops decides which name wins for an ID. The first non-null name
            // is kept, and a null name is stored only until a later row supplies one.
            foreach (var a in adjustments) Remember(a.ActorUserId, a.ActorName);
            foreach (var a in approvals) Remember(a.ApproverUserId, a.ApproverName);
            foreach (var r in reprints) Remember(r.CreatedBy, r.CreatedByName);
            foreach (var o in overrides) Remember(o.CashierId, o.CashierName);
            foreach (var d in drawerOpenRows) Remember(d.UserId, d.UserName);
            void Remember(Guid? id, string? name)
            {
                // Rows with no user ID are skipped, so they never produce a user row.
                if (id is { } g && (!names.TryGetValue(g, out var existing) || existing is null)) names[g] = name!;
            }
            // Each user's counts are found by scanning every list again for that ID. Rows are
            // sorted by name using the current culture, and null names sort as empty strings,
            // which places them first.
            users = names.Keys.Select(id => new ExceptionUserRow(id, names[id],
                    adjustments.Count(a => a.Kind == "Void" && a.ActorUserId == id),
                    adjustments.Count(a => a.Kind == "Comp" && a.ActorUserId == id),
                    approvals.Count(a => a.ApproverUserId == id),
                    reprints.Count(r => r.CreatedBy == id),
                    overrides.Count(o => o.CashierId == id),
                    drawerOpenRows.Count(d => d.UserId == id)))
                .OrderBy(r => r.UserName ?? string.Empty, StringComparer.CurrentCulture).ToList();
        }

        // A void counts as after preparation once its kitchen stage reached Preparing (see
        // ServiceStages.IsAfterPrep); every other void counts as before preparation.
        var summary = new ExceptionSummary(
            VoidBeforePrepCount: voids.Count(v => v.PrepPhase == "BeforePrep"),
            VoidAfterPrepCount: voids.Count(v => v.PrepPhase == "AfterPrep"),
            VoidAmount: voids.Sum(v => v.Amount),
            CompCount: comps.Count,
            CompAmount: comps.Sum(c => c.Amount),
            SaleWasteCount: waste.Sum(w => w.Count),
            ManagerApprovedCount: approvals.Count,
            ReprintCount: reprints.Count,
            SlowPreparationCount: slow.Count,
            LateOrderCount: late.Count,
            LongOpenTableCount: longOpen.Count,
            PriceOverrideCount: priceOverrides.Count,
            DrawerOpenCount: drawerItems.Count);

        // The thresholds echoed back are the ones actually applied, with defaults already filled
        // in.
        return new ExceptionsReportView(period.StartUtc, period.EndUtc, period.TimezoneId,
            UserDetailIncluded: includeUserDetail, prepThreshold, openThreshold, summary,
            Voids: voids, Comps: comps, SaleWasteByReason: waste, ApprovalsByCapability: approvalsByCapability,
            Approvals: approvalItems, Reprints: reprintItems, SlowPreparations: slow, LateOrders: late, LongOpenTables: longOpen,
            PriceOverrides: priceOverrides, ByUser: users, DrawerOpens: drawerItems);
    }
}
