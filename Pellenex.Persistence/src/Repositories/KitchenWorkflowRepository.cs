/*
 * Records state changes of kitchen ticket items and reads the kitchen board and the service queue
 * for the current tenant, always through the unit of work's connection and transaction. An item
 * transition is one conditional UPDATE that returns the changed row. On success that row goes to
 * the outbox; when nothing matched, a follow-up read tells a missing item apart from one in a
 * conflicting state. The board is read either as a full snapshot (tickets, then items, in one
 * multi-statement command) or as the changes since a transaction-id cursor. The change query
 * reuses the board predicates through shared SQL fragments and also lists changed tickets that
 * have left the board. The service queue lists Ready and PickedUp items of non-cancelled tickets,
 * with table and picker details.
 */
using System.Data;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class KitchenWorkflowRepository : IKitchenWorkflowRepository
{
    /// <summary>
    /// Table name given to the outbox for every item update that a transition enqueues.
    /// </summary>
    private const string ItemsTable = "kitchen_ticket_items";
    /// <summary>
    /// Supplies the connection and the transaction for every command here, so these reads and
    /// writes run inside whatever transaction the caller holds on the unit of work.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IOutboxEnqueuer _outbox;
    /// <summary>
    /// Every query filters by this context's TenantId, so ids belonging to another tenant behave as
    /// if they did not exist.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Used only to stamp when board results were produced; transition timestamps come from the
    /// caller's nowUtc instead.
    /// </summary>
    private readonly IClock _clock;

    public KitchenWorkflowRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Moves an item to `to` only if its current status is one of allowedFrom. The status check and
    /// the write happen in one statement rather than as a read followed by a write. The outcome is
    /// Success with the new row, Rejected with the current status, or Missing.
    /// </summary>
    public async Task<KitchenItemTransition> TryTransitionItemAsync(
        Guid itemId,
        IReadOnlyCollection<KitchenItemStatus> allowedFrom,
        KitchenItemStatus to,
        Guid? actorId,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("Id", itemId, DbType.Guid);
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        // Statuses are stored as enum member names, so the CASE branches compare @To against
        // literals such as 'Preparing'; renaming an enum member would silently stop those
        // timestamp rules from firing.
        p.Add("To", to.ToString(), DbType.String);
        // Bound as an array for `status = ANY(@From)`; an empty allowedFrom matches no row, so the
        // call ends as Rejected or Missing and never updates.
        p.Add("From", allowedFrom.Select(s => s.ToString()).ToArray());
        p.Add("Now", nowUtc);
        p.Add("Actor", actorId, DbType.Guid);

        // Only the state fields a transition owns are written.
        const string sql = @"
UPDATE kitchen_ticket_items SET
  status           = @To,
  started_at_utc   = CASE WHEN @To = 'Preparing' THEN COALESCE(started_at_utc, @Now) ELSE started_at_utc END,
  ready_at_utc     = CASE WHEN @To = 'Ready' THEN COALESCE(ready_at_utc, @Now) ELSE ready_at_utc END,
  prepared_at_utc  = CASE WHEN @To IN ('Ready', 'PickedUp', 'Served') THEN COALESCE(prepared_at_utc, @Now) ELSE prepared_at_utc END,
  picked_up_at_utc = CASE WHEN @To = 'PickedUp' THEN @Now WHEN @To = 'Ready' THEN NULL ELSE picked_up_at_utc END,
  picked_up_by     = CASE WHEN @To = 'PickedUp' THEN @Actor WHEN @To = 'Ready' THEN NULL ELSE picked_up_by END,
  delivered_at_utc = CASE WHEN @To = 'Served' THEN @Now ELSE delivered_at_utc END,
  delivered_by     = CASE WHEN @To = 'Served' THEN @Actor ELSE delivered_by END,
  updated_at_utc   = @Now,
  updated_by       = @Actor
WHERE id = @Id
  AND tenant_id = @TenantId
  AND is_deleted = false
  AND status = ANY(@From)
RETURNING *;";

        // How the CASE columns behave: Ready at T1 sets ready_at and prepared_at to T1. PickedUp
        // at T2 keeps prepared_at at T1 and sets the pickup fields. Sending the item back to Ready
        // at T3 keeps ready_at at T1, because COALESCE only fills empty values, and clears
        // picked_up_at_utc and picked_up_by, so the item is unclaimed again.
        return await ExecuteTransitionAsync(sql, p, itemId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reverts a Ready item to Preparing, but only if it became ready at or after
    /// readyNotBeforeUtc. Both ready_at_utc and prepared_at_utc are cleared, so the next move to
    /// Ready stamps fresh times through COALESCE; started_at_utc is left as it was.
    /// </summary>
    public async Task<KitchenItemTransition> TryUndoReadyAsync(
        Guid itemId,
        DateTime readyNotBeforeUtc,
        Guid? actorId,
        DateTime nowUtc,
        CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("Id", itemId, DbType.Guid);
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        // Compared with `ready_at_utc >= @NotBefore`; a row whose ready_at_utc is NULL fails that
        // comparison and cannot be undone.
        p.Add("NotBefore", readyNotBeforeUtc);
        p.Add("Now", nowUtc);
        p.Add("Actor", actorId, DbType.Guid);

        const string sql = @"
UPDATE kitchen_ticket_items SET
  status          = 'Preparing',
  ready_at_utc    = NULL,
  prepared_at_utc = NULL,
  updated_at_utc  = @Now,
  updated_by      = @Actor
WHERE id = @Id
  AND tenant_id = @TenantId
  AND is_deleted = false
  AND status = 'Ready'
  AND ready_at_utc >= @NotBefore
RETURNING *;";

        return await ExecuteTransitionAsync(sql, p, itemId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Expects an UPDATE ... RETURNING * keyed by a single item id. The returned columns are mapped
    /// onto KitchenTicketItem, and the result is null when no row matched.
    /// </summary>
    private async Task<KitchenItemTransition> ExecuteTransitionAsync(string sql, DynamicParameters p, Guid itemId, CancellationToken ct)
    {
        var updated = await _uow.Connection.QuerySingleOrDefaultAsync<KitchenTicketItem>(
            new CommandDefinition(sql, p, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        if (updated is not null)
        {
            // Only a successful update is written to the outbox, as an "update" of this table
            // carrying the full serialized row.
            await _outbox.EnqueueAsync(ItemsTable, updated.Id, "update", OutboxJson.Serialize(updated), ct).ConfigureAwait(false);
            return KitchenItemTransition.Success(updated);
        }

        // Zero rows: the item is missing (another tenant's id is indistinguishable from nothing) or in a
        // state the caller must not clobber. Read the state back so the service reports an accurate
        // conflict rather than a false "not found".
        const string metaSql = @"
SELECT kti.status AS Status, u.full_name AS PickedUpByName
FROM kitchen_ticket_items kti
LEFT JOIN users u ON u.id = kti.picked_up_by
WHERE kti.id = @Id AND kti.tenant_id = @TenantId AND kti.is_deleted = false;";

        // Applies the same tenant and is_deleted filters as the UPDATE. A row hidden by those
        // filters therefore reads back as Missing, while a row that failed only the status
        // condition yields its current status.
        var state = await _uow.Connection.QuerySingleOrDefaultAsync<ItemState>(
            new CommandDefinition(metaSql, new { Id = itemId, TenantId = _tenant.TenantId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Enum.Parse with ignoreCase accepts any casing of a member name; a stored status that
        // names no member throws ArgumentException.
        return state is null
            ? KitchenItemTransition.Missing()
            : KitchenItemTransition.Rejected(Enum.Parse<KitchenItemStatus>(state.Status, ignoreCase: true), state.PickedUpByName);
    }

    /// <summary>
    /// Target of the state read-back. Dapper fills the properties by the column aliases, and
    /// PickedUpByName stays null when there is no picker or no matching user row, because of the
    /// LEFT JOIN.
    /// </summary>
    private sealed class ItemState
    {
        public string? PickedUpByName { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    private const string BoardScope = @"
      kt.tenant_id = @TenantId
  AND kt.branch_id = @BranchId
  AND (CAST(@Station AS text) IS NULL OR kt.station = CAST(@Station AS text))";

    private const string OnBoard = @"(
      kt.is_deleted = false
  AND kt.closed_at_utc IS NULL
  AND kt.opened_at_utc > @Since
  AND (
        kt.status = 'Cancelled'
        OR EXISTS (
            SELECT 1 FROM kitchen_ticket_items active_item
            WHERE active_item.ticket_id = kt.id
              AND active_item.is_deleted = false
              AND active_item.status IN ('Pending', 'Preparing', 'Ready'))
      ))";

    /// <summary>
    /// Ids of tickets whose own row or any item row has change_xid at or above the cursor. UNION
    /// removes duplicates, so a ticket changed in both tables joins only once.
    /// </summary>
    private const string ChangedCte = @"
WITH changed AS (
    SELECT id FROM kitchen_tickets
    WHERE tenant_id = @TenantId AND change_xid >= CAST(CAST(@Cursor AS text) AS xid8)
    UNION
    SELECT ticket_id FROM kitchen_ticket_items
    WHERE tenant_id = @TenantId AND change_xid >= CAST(CAST(@Cursor AS text) AS xid8)
)";

    /// <summary>
    /// Returns tickets only, with the same predicates as the first statement of the snapshot,
    /// oldest first; the id tie-break keeps the order stable for tickets opened at the same
    /// instant.
    /// </summary>
    public async Task<IReadOnlyList<KitchenTicket>> ListBoardTicketsAsync(Guid branchId, string? station, DateTime sinceUtc, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        p.Add("BranchId", branchId, DbType.Guid);
        p.Add("Since", sinceUtc);
        // A blank or whitespace-only station becomes NULL, meaning every station; otherwise it is
        // trimmed, so " grill " matches "grill".
        p.Add("Station", string.IsNullOrWhiteSpace(station) ? null : station.Trim(), DbType.String);

        const string sql = @"
SELECT kt.*
FROM kitchen_tickets kt
WHERE kt.tenant_id = @TenantId
  AND kt.branch_id = @BranchId
  AND kt.is_deleted = false
  AND kt.closed_at_utc IS NULL
  AND kt.opened_at_utc > @Since
  AND (CAST(@Station AS text) IS NULL OR kt.station = CAST(@Station AS text))
  AND (
        kt.status = 'Cancelled'
        OR EXISTS (
            SELECT 1 FROM kitchen_ticket_items kti
            WHERE kti.ticket_id = kt.id
              AND kti.is_deleted = false
              AND kti.status IN ('Pending', 'Preparing', 'Ready'))
      )
ORDER BY kt.opened_at_utc ASC, kt.id;";

        var cmd = new CommandDefinition(sql, p, transaction: _uow.Transaction, cancellationToken: ct);
        var rows = await _uow.Connection.QueryAsync<KitchenTicket>(cmd).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// The full board in ONE command: the tickets and their items are selected within the
    /// same statement set with the same board predicates, so an item is only returned for a
    /// ticket that the query includes.
    ///
    /// The cancelled term is load-bearing for deliveries: deleting a ticket's items leaves it
    /// zero-item, and without it the ticket would vanish from every terminal's board instead of
    /// banner-ing as aşçı iptal etti.
    /// </summary>
    public async Task<KitchenBoardSnapshot> ListBoardSnapshotAsync(Guid branchId, string? station, DateTime sinceUtc, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        p.Add("BranchId", branchId, DbType.Guid);
        p.Add("Since", sinceUtc);
        p.Add("Station", string.IsNullOrWhiteSpace(station) ? null : station.Trim(), DbType.String);

        const string sql = @"
SELECT kt.*
FROM kitchen_tickets kt
WHERE kt.tenant_id = @TenantId
  AND kt.branch_id = @BranchId
  AND kt.is_deleted = false
  AND kt.closed_at_utc IS NULL
  AND kt.opened_at_utc > @Since
  AND (CAST(@Station AS text) IS NULL OR kt.station = CAST(@Station AS text))
  AND (
        kt.status = 'Cancelled'
        OR EXISTS (
            SELECT 1 FROM kitchen_ticket_items kti
            WHERE kti.ticket_id = kt.id
              AND kti.is_deleted = false
              AND kti.status IN ('Pending', 'Preparing', 'Ready'))
      )
ORDER BY kt.opened_at_utc ASC, kt.id;

SELECT kti.*
FROM kitchen_ticket_items kti
JOIN kitchen_tickets kt ON kt.id = kti.ticket_id
WHERE kti.tenant_id = @TenantId
  AND kt.tenant_id = @TenantId
  AND kt.branch_id = @BranchId
  AND kt.is_deleted = false
  AND kt.closed_at_utc IS NULL
  AND kt.opened_at_utc > @Since
  AND (CAST(@Station AS text) IS NULL OR kt.station = CAST(@Station AS text))
  AND (
        kt.status = 'Cancelled'
        OR EXISTS (
            SELECT 1 FROM kitchen_ticket_items active_item
            WHERE active_item.ticket_id = kt.id
              AND active_item.is_deleted = false
              AND active_item.status IN ('Pending', 'Preparing', 'Ready'))
      )
ORDER BY kti.ticket_id, kti.line_number;";

        var cmd = new CommandDefinition(sql, p, transaction: _uow.Transaction, cancellationToken: ct);
        using var grid = await _uow.Connection.QueryMultipleAsync(cmd).ConfigureAwait(false);
        // Taken from the application clock after the command has run, not from the database.
        var producedAtUtc = _clock.UtcNow;
        // Result sets must be read in statement order: tickets first, then items ordered by ticket
        // and line number.
        var tickets = (await grid.ReadAsync<KitchenTicket>().ConfigureAwait(false)).AsList();
        var items = (await grid.ReadAsync<KitchenTicketItem>().ConfigureAwait(false)).AsList();
        return new KitchenBoardSnapshot(producedAtUtc, tickets, items);
    }

    public async Task<KitchenBoardChanges> ListBoardChangesAsync(Guid branchId, string? station, DateTime sinceUtc, long? sinceCursor, CancellationToken ct = default)
    {
        // The snapshot bounds are read in the same transaction as the board queries; xmin is the
        // cursor handed back to the caller.
        var head = await _uow.Connection.QuerySingleAsync<CursorHead>(
            new CommandDefinition(
                "SELECT pg_snapshot_xmin(pg_current_snapshot())::text::bigint AS Xmin, pg_snapshot_xmax(pg_current_snapshot())::text::bigint AS Xmax;",
                transaction: _uow.Transaction,
                cancellationToken: ct)).ConfigureAwait(false);

        // An unusable cursor — absent, non-positive, ahead of anything this database has issued, or
        // lagging more than 5,000,000 transactions behind xmin — falls back to the full snapshot.
        bool snapshot = sinceCursor is null || sinceCursor.Value <= 0 || sinceCursor.Value > head.Xmax || head.Xmin - sinceCursor.Value > 5_000_000L;

        // Example: with Xmin 6,000,100, a cursor of 1,000 lags by 5,999,100, which exceeds
        // 5,000,000, so a full snapshot is sent; a cursor of 6,000,050 that is not above Xmax is
        // answered incrementally.
        if (snapshot)
        {
            // The full path hands back head.Xmin as the next cursor, marks the result as a
            // snapshot, and reports no removals, because the caller replaces its whole board.
            var full = await ListBoardSnapshotAsync(branchId, station, sinceUtc, ct).ConfigureAwait(false);
            return new KitchenBoardChanges(full.ProducedAtUtc, head.Xmin, true, full.Tickets, full.Items, Array.Empty<Guid>());
        }

        // Tickets changed since the cursor (their own row or any of their items) are filtered through
        // the same board predicates as the snapshot; the last statement lists changed tickets that
        // have left the board.
        const string sql = @"
" + ChangedCte + @"
SELECT kt.*
FROM kitchen_tickets kt
JOIN changed ch ON ch.id = kt.id
WHERE " + BoardScope + @" AND " + OnBoard + @"
ORDER BY kt.opened_at_utc ASC, kt.id;

" + ChangedCte + @"
SELECT kti.*
FROM kitchen_ticket_items kti
JOIN kitchen_tickets kt ON kt.id = kti.ticket_id
JOIN changed ch ON ch.id = kt.id
WHERE kti.tenant_id = @TenantId AND " + BoardScope + @" AND " + OnBoard + @"
ORDER BY kti.ticket_id, kti.line_number;

" + ChangedCte + @"
SELECT kt.id
FROM kitchen_tickets kt
JOIN changed ch ON ch.id = kt.id
WHERE " + BoardScope + @" AND NOT " + OnBoard + @"
ORDER BY kt.id;";

        var p = new DynamicParameters();
        p.Add("TenantId", _tenant.TenantId, DbType.Guid);
        p.Add("BranchId", branchId, DbType.Guid);
        p.Add("Since", sinceUtc);
        p.Add("Station", string.IsNullOrWhiteSpace(station) ? null : station.Trim(), DbType.String);
        // sinceCursor cannot be null here, because a null cursor always takes the snapshot branch
        // above.
        p.Add("Cursor", sinceCursor!.Value, DbType.Int64);

        var cmd = new CommandDefinition(sql, p, transaction: _uow.Transaction, cancellationToken: ct);
        // Three result sets, in this order: changed tickets still on the board, their items, and
        // the ids of changed tickets in the same branch and station scope that are no longer on
        // the board.
        using var grid = await _uow.Connection.QueryMultipleAsync(cmd).ConfigureAwait(false);
        var tickets = (await grid.ReadAsync<KitchenTicket>().ConfigureAwait(false)).AsList();
        var items = (await grid.ReadAsync<KitchenTicketItem>().ConfigureAwait(false)).AsList();
        // Because BoardScope is applied positively here, a changed ticket belonging to another
        // branch or station never appears among the removed ids.
        var removed = (await grid.ReadAsync<Guid>().ConfigureAwait(false)).AsList();
        // The next cursor is Xmin, and the CTE matches change_xid at or above it, so changes from
        // transactions still running at snapshot time are picked up on a later call; a ticket may
        // therefore appear in consecutive responses.
        return new KitchenBoardChanges(_clock.UtcNow, head.Xmin, false, tickets, items, removed);
    }

    /// <summary>
    /// Holds the current snapshot's xmin and xmax; the SQL converts them through text to bigint so
    /// they map onto long.
    /// </summary>
    private sealed class CursorHead
    {
        public long Xmin { get; set; }
        public long Xmax { get; set; }
    }

    // The service queue: `Ready` and `PickedUp` rows are both returned. Claimed rows are
    // deliberately NOT filtered out, so a terminal that already holds a row keeps receiving it
    // under the same row id and updates it in place instead of flickering.
    public async Task<IReadOnlyList<KitchenServiceQueueRow>> ListServiceQueueAsync(Guid branchId, CancellationToken ct = default)
    {
        // Quantity is what is left to serve: the ordered quantity less what was voided.
        // Unlike the board, cancelled tickets are excluded here. An item moved straight from
        // Preparing to PickedUp has no ready_at_utc but does have prepared_at_utc, hence the
        // COALESCE. Rows without a table sort after table rows.
        const string sql = @"
SELECT
  kti.id                                          AS ItemId,
  kti.ticket_id                                   AS TicketId,
  kt.number                                       AS TicketNumber,
  kt.station                                      AS Station,
  kt.sale_id                                      AS SaleId,
  kt.table_id                                     AS TableId,
  t.code                                          AS TableCode,
  t.name                                          AS TableName,
  kti.product_id                                  AS ProductId,
  kti.product_name_snapshot                       AS ProductName,
  kti.quantity - kti.voided_quantity              AS Quantity,
  kti.note                                        AS Note,
  kti.line_number                                 AS LineNumber,
  kti.status                                      AS Status,
  COALESCE(kti.ready_at_utc, kti.prepared_at_utc) AS ReadyAtUtc,
  kti.picked_up_by                                AS PickedUpBy,
  u.full_name                                     AS PickedUpByName,
  kti.picked_up_at_utc                            AS PickedUpAtUtc,
  kt.course_no                                    AS CourseNo,
  kt.service_type                                 AS ServiceType,
  kt.order_no                                     AS OrderNo
FROM kitchen_ticket_items kti
JOIN kitchen_tickets kt ON kt.id = kti.ticket_id
LEFT JOIN tables t ON t.id = kt.table_id
LEFT JOIN users u ON u.id = kti.picked_up_by
WHERE kti.tenant_id = @TenantId
  AND kt.branch_id = @BranchId
  AND kti.is_deleted = false
  AND kt.is_deleted = false
  AND kt.status <> 'Cancelled'
  AND kti.status IN ('Ready', 'PickedUp')
ORDER BY t.code NULLS LAST, kt.opened_at_utc, kt.id, kti.line_number;";

        // Rows are mapped onto KitchenServiceQueueRow by the column aliases. The branch filter
        // applies to the ticket and the tenant filter to the item, and the result is materialized
        // as a list before it is returned.
        return (await _uow.Connection.QueryAsync<KitchenServiceQueueRow>(
            new CommandDefinition(sql, new { TenantId = _tenant.TenantId, BranchId = branchId }, transaction: _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
    }
}
