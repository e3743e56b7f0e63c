namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// One per-visit timing row for service monitoring — a table visit with its
/// open/close timestamps and the attributed waiter.
/// </summary>
public sealed class TableVisitTimingRow
{
    public Guid VisitId { get; set; }
    public Guid TableId { get; set; }
    public string? TableName { get; set; }
    /// <summary>
    /// Null when no guest count was recorded.
    /// </summary>
    public int? GuestCount { get; set; }
    /// <summary>
    /// Visit length is ClosedAtUtc minus OpenedAtUtc, e.g. 19:05 to 20:35 gives 90 minutes.
    /// </summary>
    public DateTime OpenedAtUtc { get; set; }
    /// <summary>Null while the visit is still seated.</summary>
    public DateTime? ClosedAtUtc { get; set; }
    public Guid? WaiterUserId { get; set; }
    public string? WaiterName { get; set; }
    public string Status { get; set; } = string.Empty;
}
