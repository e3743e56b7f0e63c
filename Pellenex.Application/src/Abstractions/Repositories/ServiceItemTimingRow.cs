namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// One per-item timing row for service monitoring — a fired kitchen item with
/// its full event chain (hold → fire → start → ready → pick-up → deliver).
/// No aggregation happens here.
/// </summary>
public sealed class ServiceItemTimingRow
{
    /// <summary>
    /// There is one row per kitchen item, so a sale with several items gives several rows with the
    /// same SaleId.
    /// </summary>
    public Guid KitchenItemId { get; set; }
    public Guid SaleId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    /// <summary>Station code; null when the item has no station.</summary>
    public string? StationCode { get; set; }
    /// <summary>Station id; null when the item has no station.</summary>
    public Guid? StationId { get; set; }
    /// <summary>Station display name; null when the item has no station.</summary>
    public string? StationName { get; set; }
    /// <summary>
    /// A short number that is null when the item has no course.
    /// </summary>
    public short? CourseNo { get; set; }
    /// <summary>dine_in / takeaway / delivery / all / air.</summary>
    public string? ServiceType { get; set; }
    /// <summary>Sale number; null if no sale row.</summary>
    public string? TicketNumber { get; set; }
    /// <summary>Table name; null for non-dine-in.</summary>
    public string? TableName { get; set; }

    // ── Event timeline ────────────────────────────────────────────────

    /// <summary>When the item was held for course gating; null when not held.</summary>
    public DateTime? HeldAtUtc { get; set; }
    /// <summary>When the item left pending.</summary>
    public DateTime FiredAtUtc { get; set; }
    /// <summary>When the station marked it in-progress; null if never started.</summary>
    public DateTime? StartedAtUtc { get; set; }
    /// <summary>When the station marked it ready; null if never readied.</summary>
    public DateTime? ReadyAtUtc { get; set; }
    /// <summary>When a carrier picked it up; null if never picked up.</summary>
    public DateTime? PickedUpAtUtc { get; set; }
    /// <summary>When the waiter delivered it; null if never delivered.</summary>
    public DateTime? DeliveredAtUtc { get; set; }

    // ── Actors (resolved to display names) ────────────────────────────

    /// <summary>Carrier user id; null if the item was not picked up.</summary>
    public Guid? PickedUpBy { get; set; }
    /// <summary>Carrier display name resolved from PickedUpBy; null if not picked up or no user row.</summary>
    public string? PickedUpByName { get; set; }
    /// <summary>Waiter user id; null if the item was not delivered.</summary>
    public Guid? DeliveredBy { get; set; }
    /// <summary>Waiter display name resolved from DeliveredBy; null if not delivered or no user row.</summary>
    public string? DeliveredByName { get; set; }
}
