using System;
using System.Collections.Generic;
using System.Linq;
using Pellenex.Domain.Reservations;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>One active-table assignment of an active-status
/// reservation, with the context the table-assignment conflict check
/// needs (branch from the reservation, table identity from the join).</summary>
public sealed class ReservationTableSlot
{
    /// <summary>
    /// Start and duration come from the reservation, so a slot's window can be checked against
    /// another's without loading the reservation itself.
    /// </summary>
    public Guid ReservationId { get; set; }

    public Guid TableId { get; set; }

    public string? TableCode { get; set; }

    public DateTime StartsAtUtc { get; set; }

    public int DurationMinutes { get; set; }

    public string? CustomerName { get; set; }

    public ReservationStatus Status { get; set; }
}

/// <summary>
/// Tables defaults to an empty array, so TablesCapacity is 0 when no links are loaded; if Tables is
/// set to null, TablesCapacity throws.
/// </summary>
public sealed class ReservationRow
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public string CustomerName { get; set; } = string.Empty;

    public int PartySize { get; set; }

    public DateTime StartsAtUtc { get; set; }

    /// <summary>Ends-at/conflict window; Consumed rows keep their last
    /// configured duration (auto-mark edits it in place).</summary>
    public int DurationMinutes { get; set; }

    /// <summary>
    /// Computed on each read and never stored, so editing DurationMinutes moves the end. For
    /// example, 19:00 plus 90 gives 20:30. AddMinutes throws if the result falls outside the
    /// DateTime range.
    /// </summary>
    public DateTime EndsAtUtc => StartsAtUtc.AddMinutes(DurationMinutes);

    public string? CustomerPhone { get; set; }

    public string? Note { get; set; }

    public ReservationStatus Status { get; set; }

    /// <summary>Non-null once a Consumed row's visit was opened/adopted
    /// — the renderer's seat→visit link.</summary>
    public Guid? VisitId { get; set; }

    public Guid? ConflictAcknowledgedBy { get; set; }

    public DateTime? ConflictAcknowledgedAtUtc { get; set; }

    public DateTime? ClosedAtUtc { get; set; }

    public DateTime? PiiErasedAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public long RowVersion { get; set; }

    /// <summary>Table links carried by the read model (active set for
    /// a renderer entry; the branch's full set for a conflict scan).</summary>
    public IReadOnlyList<ReservationTableInfo> Tables { get; set; }
        = Array.Empty<ReservationTableInfo>();

    /// <summary>Sum of the linked tables' capacities — read-model
    /// convenience for the farm (chip-warning, breakdown line).</summary>
    public int TablesCapacity => Tables.Sum(t => t.Capacity);
}

/// <summary>
/// Capacity values add up into ReservationRow.TablesCapacity. For example, tables of 4 and 2 give
/// 6.
/// </summary>
public sealed class ReservationTableInfo
{
    public Guid ReservationId { get; set; }

    public Guid TableId { get; set; }

    public string? TableCode { get; set; }

    public int Capacity { get; set; }
}

public sealed class WaitlistRow
{
    public Guid Id { get; set; }

    public Guid BranchId { get; set; }

    public string CustomerName { get; set; } = string.Empty;

    public int PartySize { get; set; }

    public string? CustomerPhone { get; set; }

    public string? Note { get; set; }

    public int? QuotedWaitMinutes { get; set; }

    public WaitlistStatus Status { get; set; }

    public Guid? VisitId { get; set; }

    public DateTime? ClosedAtUtc { get; set; }

    public DateTime? PiiErasedAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public long RowVersion { get; set; }
}
