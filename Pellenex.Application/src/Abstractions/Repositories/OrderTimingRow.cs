namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Order-level row of the KDS / service-monitoring board — one
/// service_intention with the timing inputs the board derives its queue
/// phase and overdue math from.
/// </summary>
public sealed class OrderTimingRow
{
    public Guid SaleId { get; set; }
    public int? OrderNo { get; set; }
    /// <summary>
    /// Never null here by default, unlike OrderQueueRow.ServiceType.
    /// </summary>
    public string ServiceType { get; set; } = string.Empty;
    public string? FulfillmentStatus { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>
    /// Null when no ready time was promised, so there is then no deadline to measure against.
    /// </summary>
    public DateTime? PromisedReadyAtUtc { get; set; }
    public DateTime? FulfillmentUpdatedAtUtc { get; set; }

    // ── Item aggregates ──────────────────────────────────────────────

    /// <summary>
    /// Kitchen-ready timestamp aggregated across the order's items; null when
    /// no item has one.
    /// </summary>
    public DateTime? KitchenReadyMaxUtc { get; set; }
}
