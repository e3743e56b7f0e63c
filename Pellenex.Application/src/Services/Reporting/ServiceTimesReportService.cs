using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Rapor 6 — Sipariş Hazırlama Süre Raporu (V1).
///
/// <para>
/// Hesaplamayı ServiceTimeCalculator (saf fonksiyon) yapar; bu servis
/// adımları bağlar: pencereyi çöz → 3 toplu SELECT
/// (Items + Visits + Orders) → hesapla.
/// </para>
///
/// <para>
/// includeUserDetail kullanıcı detayının verilip verilmeyeceğini belirler.
/// </para>
/// </summary>
public sealed class ServiceTimesReportService
{
    private readonly IUnitOfWork _uow;
    private readonly IServiceReportRepository _report;
    private readonly ReportPeriodResolver _periods;

    public ServiceTimesReportService(
        IUnitOfWork uow,
        IServiceReportRepository report,
        ReportPeriodResolver? periods = null)
    {
        _uow = uow;
        _report = report;
        // If no resolver is injected, the shared default is used.
        _periods = periods ?? ReportPeriodResolver.Default;
    }

    /// <remarks>
    /// Sorgular RepeatableRead bir transaction içinde çalışır; üç sorgu
    /// (Items + Visits + Orders) aynı transaction'ı kullanır. İş bitince
    /// transaction her durumda RollbackAsync ile geri alınır.
    /// </remarks>
    public async Task<Result<ServiceTimesReportView>> ExecuteAsync(
        DateOnly from,
        DateOnly to,
        string timezoneId,
        Guid? stationId,
        Guid? branchId,
        bool includeUserDetail,
        CancellationToken ct = default,
        Guid? cashSessionId = null)
    {
        // Three separate SELECTs share one RepeatableRead transaction, so rows read by an earlier
        // query cannot change before the later ones run, and item, visit and order timings stay
        // consistent with each other.
        await _uow.BeginAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            var window = await _periods.ResolveAsync(from, to, timezoneId, branchId, cashSessionId, null, ct).ConfigureAwait(false);
            // A failed window returns before any query runs; the finally block still rolls the
            // transaction back.
            if (window.IsFailure) return Result.Failure<ServiceTimesReportView>(window.Error);

            var period = Result.Success(ToPeriodRange(window.Value));

            var fromUtc = period.Value.StartUtc;
            var toUtc = period.Value.EndUtc;

            // Only item timings are filtered by stationId; visits and orders are branch-wide, so
            // choosing a station does not narrow them.
            var items = await _report.ListItemTimingsAsync(
                fromUtc, toUtc, branchId, stationId, ct).ConfigureAwait(false);
            var visits = await _report.ListTableVisitsAsync(
                fromUtc, toUtc, branchId, ct).ConfigureAwait(false);
            var orders = await _report.ListOrderTimingsAsync(
                fromUtc, toUtc, branchId, ct).ConfigureAwait(false);

            // Build also receives the previous-period bounds carried in period; includeUserDetail
            // is only passed through here.
            var view = ServiceTimeCalculator.Build(
                period.Value, stationId, includeUserDetail, items, visits, orders);
            return Result.Success(view);
        }
        finally
        {
            // Salt okunur rapor transaction'i — her durumda geri alinir.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// ReportWindow -> PeriodRange cevirisi.
    /// </summary>
    internal static PeriodRange ToPeriodRange(ReportWindow w) => new(
        w.StartUtc, w.EndUtc, w.PrevStartUtc, w.PrevEndUtc, w.TimezoneId);
}
