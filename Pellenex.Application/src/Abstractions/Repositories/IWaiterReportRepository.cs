/*
 * Declares waiter report queries over a UTC window with an optional branch filter: paid table
 * sales, adjustments, and closed visits for table turnover.
 */
namespace Pellenex.Application.Abstractions.Repositories;

public interface IWaiterReportRepository
{
    Task<IReadOnlyList<WaiterSaleRow>> ListPaidTableSalesAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    Task<IReadOnlyList<WaiterAdjustmentRow>> ListAdjustmentsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);

    Task<IReadOnlyList<TableTurnoverRow>> ListClosedVisitsAsync(
        DateTime fromUtc, DateTime toUtc, Guid? branchId, CancellationToken ct = default);
}
