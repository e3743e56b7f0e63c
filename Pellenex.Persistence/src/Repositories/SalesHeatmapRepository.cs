/*
 * Returns sales counts and payment revenue grouped by local ISO weekday and hour for the current
 * tenant. GetCellsAsync picks a time filter, splices it into a fixed SQL template, and runs it on
 * the unit of work's connection and transaction.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Real sales-weighted heatmap cells (LOCAL weekday/hour).</summary>
internal sealed class SalesHeatmapRepository : ISalesHeatmapRepository
{
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    public SalesHeatmapRepository(IUnitOfWork uow, ITenantContext tenant) { _uow = uow; _tenant = tenant; }

    public async Task<IReadOnlyList<HeatmapCell>> GetCellsAsync(
        DateTime startUtc, DateTime endUtc, string ianaTz,
        Guid? branchId = null, Guid? cashSessionId = null, CancellationToken ct = default)
    {
        // With no cash session the window is half-open, so a sale stamped exactly at endUtc is
        // excluded; sales with no close time are placed by their opening time.
        var window = cashSessionId is null
            ? "COALESCE(s.closed_at_utc, s.opened_at_utc) >= @Start AND COALESCE(s.closed_at_utc, s.opened_at_utc) < @End"
            : ShiftScopeSql.Sale("@CashSessionId");
        // COUNT(DISTINCT) is needed because a sale with three payments yields three joined rows; a
        // sale with no payments still counts, adding 0 revenue.
        const string sql = """

SELECT EXTRACT(ISODOW FROM x.local_ts)::int AS Weekday,
       EXTRACT(HOUR FROM x.local_ts)::int   AS Hour,
       COUNT(DISTINCT s.id)::int            AS SalesCount,
       COALESCE(SUM(p.amount), 0)           AS Revenue
FROM sales s
CROSS JOIN LATERAL (SELECT (COALESCE(s.closed_at_utc, s.opened_at_utc) AT TIME ZONE 'UTC') AT TIME ZONE @Tz AS local_ts) x
LEFT JOIN payments p ON p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId
WHERE 
""" + "{0}" + """

  AND s.status IN ('Paid', 'Refunded') AND s.is_deleted = false
  AND s.tenant_id = @TenantId
  AND (@BranchId IS NULL OR s.branch_id = @BranchId)
GROUP BY 1, 2 ORDER BY 1, 2;
""";
        // The template holds no other braces, so string.Format only replaces the window
        // placeholder.
        var cmd = new CommandDefinition(string.Format(sql, window), new
        {
            cashSessionId,
            Start = startUtc,
            End = endUtc,
            Tz = ianaTz,
            BranchId = branchId,
            TenantId = _tenant.TenantId,
        }, transaction: _uow.Transaction, cancellationToken: ct);
        return (await _uow.Connection.QueryAsync<HeatmapCell>(cmd).ConfigureAwait(false)).AsList();
    }
}
