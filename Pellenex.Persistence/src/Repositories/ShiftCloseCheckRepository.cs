/*
 * Collects, for one branch of the current tenant, the facts a shift close is checked against.
 * These are the names of tables that still have open sales, how many open sales have payments and
 * how much those payments total, and how many print jobs are failed or uncertain. Two queries run
 * one after the other on the unit of work's connection and transaction. The second query returns a
 * single aggregate row mapped to ShiftCloseCheckData, and the names from the first query are
 * attached to it before it is returned.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>One-shot shift-close pre-checks for one branch.</summary>
internal sealed class ShiftCloseCheckRepository(IUnitOfWork uow, ITenantContext tenant)
    : IShiftCloseCheckRepository
{
    /// <summary>
    /// Both queries share one anonymous parameter object and are awaited in turn, never at the same
    /// time, on the same connection.
    /// </summary>
    public async Task<ShiftCloseCheckData> GetAsync(Guid branchId, CancellationToken ct = default(CancellationToken))
    {
        var args = new
        {
            TenantId = tenant.TenantId,
            BranchId = branchId,
        };

        // Returns one name per open table sale, so a table with two open sales is listed twice.
        // The table name falls back to its code when empty, and to the literal 'Masa' when both
        // are missing or the table row is absent.
        IEnumerable<string> names = await SqlMapper.QueryAsync<string>(
            uow.Connection, new CommandDefinition("""
                SELECT COALESCE(NULLIF(t.name, ''), t.code, 'Masa') AS name
                FROM sales s
                LEFT JOIN tables t ON t.id = s.table_id AND t.tenant_id = @TenantId
                WHERE s.tenant_id = @TenantId AND s.branch_id = @BranchId
                  AND s.status = 'Open' AND s.table_id IS NOT NULL AND s.is_deleted = false
                ORDER BY 1;
                """,
            args, uow.Transaction, flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false);

        // The SELECT holds only scalar subqueries, so it always yields exactly one row, as
        // QuerySingleAsync requires. The count covers open sales whose payments sum above zero,
        // while the amount sums payments on all open sales. For example, open sales summing 20 and
        // -5 give a count of 1 and an amount of 15. COALESCE turns "no payments" into 0. The
        // column aliases must match the ShiftCloseCheckData property names.
        var data = await SqlMapper.QuerySingleAsync<ShiftCloseCheckData>(uow.Connection,
            new CommandDefinition("""
                SELECT
                  (SELECT COUNT(*) FROM (
                     SELECT s.id FROM sales s
                     JOIN payments p ON p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId
                     WHERE s.tenant_id = @TenantId AND s.branch_id = @BranchId AND s.status = 'Open' AND s.is_deleted = false
                     GROUP BY s.id HAVING SUM(p.amount) > 0) x)                                        AS PartiallyPaidOpenSaleCount,
                  COALESCE((SELECT SUM(p.amount) FROM sales s
                     JOIN payments p ON p.sale_id = s.id AND p.is_deleted = false AND p.tenant_id = @TenantId
                     WHERE s.tenant_id = @TenantId AND s.branch_id = @BranchId AND s.status = 'Open' AND s.is_deleted = false), 0)
                                                                                                        AS PartiallyPaidAmount,
                  (SELECT COUNT(*) FROM print_jobs j
                     WHERE j.tenant_id = @TenantId AND j.branch_id = @BranchId AND j.is_deleted = false AND j.status = 'Failed')
                                                                                                        AS FailedPrintJobCount,
                  (SELECT COUNT(*) FROM print_jobs j
                     WHERE j.tenant_id = @TenantId AND j.branch_id = @BranchId AND j.is_deleted = false AND j.status = 'Uncertain')
                                                                                                        AS UncertainPrintJobCount;
                """,
            args, uow.Transaction, flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false);

        // Sets OpenTableNames after the mapping step, because the aggregate query does not supply
        // it.
        data.OpenTableNames = [.. names];
        return data;
    }
}
