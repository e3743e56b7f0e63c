/*
 * Holds one order queue entry as a mutable data holder with no logic of its own. Only Number and
 * SaleStatus default to empty text; every other string and optional field stays null unless it is
 * set.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>One service-intention queue row with its reporting link and customer.</summary>
public sealed class OrderQueueRow
{
    public Guid SaleId { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>
    /// OrderNo is nullable alongside the non-null Number text, so a row may carry no order number
    /// while still having a Number value.
    /// </summary>
    public int? OrderNo { get; set; }
    public string Number { get; set; } = string.Empty;
    public string? ServiceType { get; set; }
    public string? FulfillmentStatus { get; set; }
    public string? PaymentTiming { get; set; }
    public DateTime? PromisedReadyAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? FulfillmentUpdatedAtUtc { get; set; }
    public Guid? CourierId { get; set; }
    public string? CourierName { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? DeliveredAtUtc { get; set; }
    public Guid? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? DeliveryNote { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// GrandTotal and PaidTotal are separate plain decimals with no link between them here, so any
    /// outstanding amount is left for the reader to compute.
    /// </summary>
    public decimal GrandTotal { get; set; }
    public decimal PaidTotal { get; set; }
    public bool AllItemsServed { get; set; }
    public int HeldItemCount { get; set; }
    public string? ExternalSource { get; set; }
    public string SaleStatus { get; set; } = string.Empty;
}
