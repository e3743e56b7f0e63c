/*
 * Builds the display view of a visit that spans several joined tables. LoadAsync reads the active
 * table memberships of many visits in one query and groups them by visit. From turns one visit's
 * members into a group made of the primary table id, the ordered member ids and a "+"-joined
 * label. ApplyTo stamps that group onto a TableVisitRow or OpenTableSummary. CloneForTable copies
 * a row onto another table while keeping the visit's own values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Con álus el mapa/cocina muestran las mesas agrupadas como una sola mesa visual. Los montos (cuenta, ítems,
/// total) siguen registrados en la mesa principal; solo cambia lo que se muestra por mesa y quién aparece como
/// miembro. Mesa sola: la propia.
/// </summary>
internal sealed class TableGroupInfo
{
    private TableGroupInfo(Guid primaryTableId, IReadOnlyList<Guid> tableIds, string label)
    {
        PrimaryTableId = primaryTableId;
        TableIds = tableIds;
        Label = label;
    }

    public Guid PrimaryTableId { get; }

    public IReadOnlyList<Guid> TableIds { get; }

    public string Label { get; }

    public static TableGroupInfo From(Guid primaryTableId, IReadOnlyList<TableVisitMembership> members)
    {
        // Descending on a boolean puts the primary table first, then the earliest join, then the
        // code. Example: primary B, A joined at 10:00 and C at 9:00 gives B, C, A and the label
        // "B+C+A".
        var ordered = members
            .OrderByDescending(m => m.TableId == primaryTableId)
            .ThenBy(m => m.JoinedAtUtc)
            .ThenBy(m => m.TableCode, StringComparer.Ordinal)
            .ToList();

        return new TableGroupInfo(
            primaryTableId,
            ordered.Select(m => m.TableId).ToList(),
            string.Join("+", ordered.Select(m => m.TableCode ?? m.TableId.ToString("N")[..4])));
    }

    public void ApplyTo(TableVisitRow row)
    {
        row.PrimaryTableId = PrimaryTableId;
        row.GroupTableIds = TableIds;
        row.GroupLabel = Label;
    }

    public void ApplyTo(OpenTableSummary row)
    {
        row.PrimaryTableId = PrimaryTableId;
        row.GroupTableIds = TableIds;
        row.GroupLabel = Label;
    }

    /// <summary>
    /// Keeps the visit identity (Id, SaleId, RowVersion) and takes only the table fields from the
    /// member; group fields are left unset, so ApplyTo is needed afterwards for them.
    /// </summary>
    public static TableVisitRow CloneForTable(TableVisitRow row, TableVisitMembership member) => new()
    {
        Id = row.Id,
        BranchId = row.BranchId,
        TableId = member.TableId,
        TableCode = member.TableCode,
        TableName = member.TableName,
        TableCapacity = member.TableCapacity,
        SaleId = row.SaleId,
        SaleStatus = row.SaleStatus,
        GuestCount = row.GuestCount,
        WaiterUserId = row.WaiterUserId,
        WaiterName = row.WaiterName,
        Status = row.Status,
        OpenedAtUtc = row.OpenedAtUtc,
        OpenedBy = row.OpenedBy,
        ClosedAtUtc = row.ClosedAtUtc,
        ClosedBy = row.ClosedBy,
        CloseReason = row.CloseReason,
        RowVersion = row.RowVersion
    };

    /// <summary>
    /// Only the table id changes; totals and item counts stay those of the source row, and group
    /// fields are not set.
    /// </summary>
    public static OpenTableSummary CloneForTable(OpenTableSummary row, Guid tableId) => new()
    {
        SaleId = row.SaleId,
        TableId = tableId,
        OpenedAtUtc = row.OpenedAtUtc,
        GrandTotal = row.GrandTotal,
        PaidTotal = row.PaidTotal,
        CashierId = row.CashierId,
        CashierName = row.CashierName,
        WarehouseId = row.WarehouseId,
        ItemsPending = row.ItemsPending,
        ItemsPreparing = row.ItemsPreparing,
        ItemsReady = row.ItemsReady,
        ItemsServed = row.ItemsServed,
        BillRequestedAtUtc = row.BillRequestedAtUtc,
        VisitId = row.VisitId,
        GuestCount = row.GuestCount,
        WaiterUserId = row.WaiterUserId,
        WaiterName = row.WaiterName,
        VisitOpenedAtUtc = row.VisitOpenedAtUtc,
        HasSale = row.HasSale,
        HeldItemCount = row.HeldItemCount
    };

    public static async Task<Dictionary<Guid, List<TableVisitMembership>>> LoadAsync(
        IDbConnection connection,
        IDbTransaction? transaction,
        Guid tenantId,
        IReadOnlyCollection<Guid> visitIds,
        CancellationToken ct)
    {
        // An empty input returns an empty dictionary without touching the database.
        if (visitIds.Count == 0)
            return new Dictionary<Guid, List<TableVisitMembership>>();

        // Only memberships still at the table, not deleted and in the tenant count. The final
        // table_id sort breaks ties that From's ordering leaves open.
        const string sql = """
SELECT m.visit_id, m.table_id, m.is_primary, v.table_id AS primary_table_id, v.branch_id, v.sale_id,
       t.code AS table_code, t.name AS table_name, t.capacity AS table_capacity, m.joined_at_utc
FROM table_visit_tables m
JOIN table_visits v ON v.id = m.visit_id
LEFT JOIN tables t ON t.id = m.table_id
WHERE m.visit_id = ANY(@VisitIds) AND m.tenant_id = @TenantId
  AND m.left_at_utc IS NULL AND m.is_deleted = false
ORDER BY m.visit_id, m.is_primary DESC, m.joined_at_utc, t.code, m.table_id;
""";

        // Passing the transaction lets the read see rows written earlier in the same transaction;
        // Buffered loads all rows before grouping.
        var rows = await connection.QueryAsync<TableVisitMembership>(
            new CommandDefinition(
                sql,
                new { VisitIds = visitIds.ToArray(), TenantId = tenantId },
                transaction: transaction,
                flags: CommandFlags.Buffered,
                cancellationToken: ct)).ConfigureAwait(false);

        // Visits with no active membership get no key, so callers must handle a missing entry;
        // each list keeps the SQL order.
        return rows
            .GroupBy(r => r.VisitId)
            .ToDictionary(g => g.Key, g => g.ToList());
    }
}
