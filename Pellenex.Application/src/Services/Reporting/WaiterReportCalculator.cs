/*
 * Turns waiter sales, adjustments and closed table visits into two report views. Each service
 * opens a RepeatableRead unit of work, resolves the requested dates, time zone and branch into a
 * UTC period, and reads rows from the waiter report repository. It passes those rows to the static
 * calculator and rolls the unit of work back in a finally block. The calculator only computes.
 * Build groups sales and adjustments by nullable waiter id into per-waiter rows plus a total row,
 * and BuildTurnover groups visits by table and then by section. Row and AverageMinutes hold the
 * arithmetic these groupings share.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Reporting;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

/// <summary>İki garson raporunun ortak toplama çekirdeği (satış + düzeltme gruplama).</summary>
public static class WaiterReportCalculator
{
	/// <summary>Garsonsuz satış/düzeltmelerin gösterildiği sentetik grup adı.</summary>
	public const string UnassignedName = "Belirtilmemiş";

	/// <summary>Bölüm bilgisi olmayan masaların rapordaki etiketi.</summary>
	public const string NoSectionLabel = "Bölümsüz";

	/// <summary>Bir garsonun (veya 'Belirtilmemiş' grubunun) tek satırlık toplamı.</summary>
	public static WaiterPerformanceRow Row(
		Guid? waiterId,
		string name,
		IReadOnlyCollection<WaiterSaleRow> sales,
		IReadOnlyCollection<WaiterAdjustmentRow> adjustments
	)
	{
		// Money totals are plain sums over the given sales; netTotal adds service charge and cover
		// to revenue and subtracts refunds, e.g. 200 + 20 + 10 − 30 = 200.
		decimal revenue = sales.Sum(s => s.Revenue);
		decimal service = sales.Sum(s => s.ServiceChargeAmount);
		decimal cover = sales.Sum(s => s.CoverAmount);
		decimal refund = sales.Sum(s => s.RefundAmount);
		decimal netTotal = revenue + service + cover - refund;

		// A missing guest count adds 0, so guestCount can be lower than the number of sales.
		int guestCount = sales.Sum(s => s.GuestCount ?? 0);
		var guestSales = sales.Where(s => s.GuestCount is > 0).ToList();
		// The per-person numerator counts only visits with a positive guest count, so visits
		// without one do not raise the figure. For example, a 100 net visit with 4 guests plus a
		// 50 net visit with no count gives 25.00, while AverageCheck is 75.00.
		decimal? avgPerPerson =
			guestCount <= 0
				? null
				: Math.Round(
					guestSales.Sum(s => s.Revenue + s.ServiceChargeAmount + s.CoverAmount - s.RefundAmount)
						/ guestCount,
					2,
					MidpointRounding.AwayFromZero
				);

		// Sales whose DurationStats.Minutes result is null drop out, so the seated-minute average
		// covers only the remaining sales.
		var durations = sales
			.Select(s => DurationStats.Minutes(s.VisitOpenedAtUtc, s.VisitClosedAtUtc))
			.Where(m => m is not null)
			.Select(m => m!.Value)
			.ToList();

		// Kind is matched by exact, case-sensitive string; an adjustment of any other Kind enters
		// neither the void nor the comp figures but still makes its waiter appear in Build.
		var voids = adjustments.Where(a => a.Kind == "Void").ToList();
		var comps = adjustments.Where(a => a.Kind == "Comp").ToList();

		// AverageCheck is 0 for a waiter with only adjustments and no sales.
		return new WaiterPerformanceRow(
			WaiterId: waiterId,
			WaiterName: name ?? UnassignedName,
			SaleCount: sales.Count,
			GuestCount: guestCount,
			Revenue: revenue,
			ServiceChargeAmount: service,
			CoverAmount: cover,
			RefundAmount: refund,
			NetTotal: netTotal,
			AverageCheck: sales.Count == 0 ? 0m : Math.Round(netTotal / sales.Count, 2, MidpointRounding.AwayFromZero),
			PerGuestAverage: avgPerPerson,
			VoidCount: voids.Count,
			VoidAmount: voids.Sum(a => a.Amount),
			CompCount: comps.Count,
			CompAmount: comps.Sum(a => a.Amount),
			AvgSeatedMinutes: DurationStats.Average(durations)
		);
	}

	/// <summary>
	/// Makes one row per distinct waiter id found in either list, with null counting as one group,
	/// so a waiter with only adjustments still gets a row with zero sales.
	/// </summary>
	public static WaiterPerformanceReportView Build(
		PeriodRange period,
		Guid? branchId,
		IReadOnlyList<WaiterSaleRow> sales,
		IReadOnlyList<WaiterAdjustmentRow> adjustments
	)
	{
		// Garson anahtarı: nullable Guid; null → "Belirtilmemiş".
		var waiterIds = sales.Select(s => s.WaiterId)
			.Concat(adjustments.Select(a => a.WaiterId))
			.Distinct()
			.ToList();

		// Rows sort by NetTotal descending, with ties broken by name in the current culture, so
		// tie order can change with the thread culture.
		var rows = waiterIds
			.Select(id =>
			{
				var s = sales.Where(x => x.WaiterId == id).ToList();
				var a = adjustments.Where(x => x.WaiterId == id).ToList();
				// The display name is the first non-null WaiterName, checking the waiter's sales
				// before its adjustments; if there is none, Row falls back to UnassignedName.
				var name = s.Select(x => x.WaiterName).Concat(a.Select(x => x.WaiterName)).FirstOrDefault(n => n is not null);
				return Row(id, name!, s, a);
			})
			.OrderByDescending(r => r.NetTotal)
			.ThenBy(r => r.WaiterName, StringComparer.CurrentCulture)
			.ToList();

		// The total is recomputed from all raw rows, not summed from waiter rows, so its
		// AverageCheck is an average over every sale, e.g. 3 sales netting 300 give 100.00
		// whatever the waiter split; like the unassigned row, it has a null WaiterId.
		var total = Row(
			waiterId: null,
			name: "Toplam",
			sales: sales,
			adjustments: adjustments
		);

		return new WaiterPerformanceReportView(
			FromUtc: period.StartUtc,
			ToUtc: period.EndUtc,
			TimezoneId: period.TimezoneId,
			BranchId: branchId,
			Total: total,
			Rows: rows
		);
	}

	/// <summary>
	/// Groups visits by TableId into table rows, then groups those tables by section label into
	/// section rows.
	/// </summary>
	public static TableTurnoverReportView BuildTurnover(
		PeriodRange period,
		Guid? branchId,
		IReadOnlyList<TableTurnoverRow> visits
	)
	{
		var tables = visits
			.GroupBy(v => v.TableId)
			.Select(g =>
			{
				// Table name and section come from the first visit in each group; later visits of
				// the same table are not consulted for them.
				var sample = g.First();
				int visitCount = g.Count();
				int guests = g.Sum(v => v.GuestCount ?? 0);
				double? avg = AverageMinutes(g);
				return new TableTurnoverTableRow(
					TableId: g.Key,
					TableName: sample.TableName ?? "?",
					Section: sample.Section,
					VisitCount: visitCount,
					GuestCount: guests,
					AvgSeatedMinutes: avg
				);
			})
			.OrderByDescending(t => t.VisitCount)
			.ThenBy(t => t.TableName, StringComparer.CurrentCulture)
			.ToList();

		var sections = tables
			.GroupBy(t => string.IsNullOrWhiteSpace(t.Section) ? NoSectionLabel : t.Section!)
			.Select(g =>
			{
				// A section's visit figures are re-read from the raw visits and matched on each
				// visit's own section label, while TableCount counts tables grouped by the section
				// of their first visit.
				var rowsInSection = visits
					.Where(v =>
						(string.IsNullOrWhiteSpace(v.Section) ? NoSectionLabel : v.Section!) == g.Key
					)
					.ToList();
				// Each group holds at least one table, so VisitsPerTable never divides by zero; 7
				// visits over 3 tables gives 2.33.
				return new TableTurnoverSectionRow(
					Section: g.Key,
					TableCount: g.Count(),
					VisitCount: rowsInSection.Count,
					GuestCount: rowsInSection.Sum(v => v.GuestCount ?? 0),
					AvgSeatedMinutes: AverageMinutes(rowsInSection),
					VisitsPerTable: Math.Round(
						(double)rowsInSection.Count / g.Count(),
						2,
						MidpointRounding.AwayFromZero
					)
				);
			})
			.OrderBy(s => s.Section, StringComparer.CurrentCulture)
			.ToList();

		// Overall figures come from the raw visit list, so AvgSeatedMinutes averages all visits
		// rather than averaging the table averages.
		return new TableTurnoverReportView(
			FromUtc: period.StartUtc,
			ToUtc: period.EndUtc,
			TimezoneId: period.TimezoneId,
			BranchId: branchId,
			VisitCount: visits.Count,
			TableCount: tables.Count,
			GuestCount: visits.Sum(v => v.GuestCount ?? 0),
			AvgSeatedMinutes: AverageMinutes(visits),
			Tables: tables,
			Sections: sections
		);
	}

	/// <summary>
	/// Table, section and overall figures all use this helper, so each drops visits without a
	/// computable duration in the same way.
	/// </summary>
	internal static double? AverageMinutes(IEnumerable<TableTurnoverRow> rows) =>
		DurationStats.Average(
			rows.Select(v => DurationStats.Minutes(v.OpenedAtUtc, v.ClosedAtUtc))
				.Where(m => m is not null)
				.Select(m => m!.Value)
				.ToList()
		);
}

/// <summary>Garsonlara Göre Satışlar raporu — periyot + (opsiyonel) dal.</summary>
public sealed class WaiterPerformanceReportService
{
	private readonly IUnitOfWork _uow;
	private readonly IWaiterReportRepository _report;
	private readonly ReportPeriodResolver _periods;

	public WaiterPerformanceReportService(
		IUnitOfWork uow,
		IWaiterReportRepository report,
		ReportPeriodResolver? periods = null
	)
	{
		_uow = uow;
		_report = report;
		// Without an injected resolver, ReportPeriodResolver.Default is used.
		_periods = periods ?? ReportPeriodResolver.Default;
	}

	public async Task<Result<WaiterPerformanceReportView>> ExecuteAsync(
		DateOnly from,
		DateOnly to,
		string timezoneId,
		Guid? branchId,
		CancellationToken ct = default
	)
	{
		// Window resolution and both repository reads run inside one unit of work at
		// RepeatableRead isolation.
		await _uow.BeginAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
		try
		{
			var windowResult = await _periods
				.ResolveAsync(from, to, timezoneId, branchId, null, null, ct)
				.ConfigureAwait(false);
			// A failed resolution returns its error unchanged and still passes through the
			// rollback in the finally block.
			if (windowResult.IsFailure)
				return Result.Failure<WaiterPerformanceReportView>(windowResult.Error);
			var period = ServiceTimesReportService.ToPeriodRange(windowResult.Value);

			var sales = await _report
				.ListPaidTableSalesAsync(period.StartUtc, period.EndUtc, branchId, ct)
				.ConfigureAwait(false);
			var adjustments = await _report
				.ListAdjustmentsAsync(period.StartUtc, period.EndUtc, branchId, ct)
				.ConfigureAwait(false);

			return Result.Success(WaiterReportCalculator.Build(period, branchId, sales, adjustments));
		}
		finally
		{
			// The rollback runs on success, on a failure result and on an exception, so the report
			// never commits anything.
			await _uow.RollbackAsync(ct).ConfigureAwait(false);
		}
	}
}

/// <summary>Masa Devir Oranları raporu — periyot + (opsiyonel) dal.</summary>
public sealed class TableTurnoverReportService
{
	private readonly IUnitOfWork _uow;
	private readonly IWaiterReportRepository _report;
	private readonly ReportPeriodResolver _periods;

	public TableTurnoverReportService(
		IUnitOfWork uow,
		IWaiterReportRepository report,
		ReportPeriodResolver? periods = null
	)
	{
		_uow = uow;
		_report = report;
		_periods = periods ?? ReportPeriodResolver.Default;
	}

	public async Task<Result<TableTurnoverReportView>> ExecuteAsync(
		DateOnly from,
		DateOnly to,
		string timezoneId,
		Guid? branchId,
		CancellationToken ct = default
	)
	{
		// Follows the same pattern as the waiter report: one RepeatableRead unit of work, the
		// resolved window, a single read, and a rollback in finally.
		await _uow.BeginAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
		try
		{
			var windowResult = await _periods
				.ResolveAsync(from, to, timezoneId, branchId, null, null, ct)
				.ConfigureAwait(false);
			if (windowResult.IsFailure)
				return Result.Failure<TableTurnoverReportView>(windowResult.Error);
			// The visit query is bounded by the resolved UTC period, not by the raw from/to dates.
			var period = ServiceTimesReportService.ToPeriodRange(windowResult.Value);

			var visits = await _report
				.ListClosedVisitsAsync(period.StartUtc, period.EndUtc, branchId, ct)
				.ConfigureAwait(false);

			return Result.Success(WaiterReportCalculator.BuildTurnover(period, branchId, visits));
		}
		finally
		{
			await _uow.RollbackAsync(ct).ConfigureAwait(false);
		}
	}
}
