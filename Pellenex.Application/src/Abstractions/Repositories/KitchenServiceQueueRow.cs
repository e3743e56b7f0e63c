/*
 * Holds one kitchen item in the service queue as a flat, mutable row that combines item, ticket,
 * sale, table and product fields. Every property has a public setter, and the implicit
 * parameterless constructor leaves unset fields at their defaults.
 */
namespace Pellenex.Application.Abstractions.Repositories;

using Pellenex.Domain.Kitchen;

/// <summary>
/// Servis kuyruğundaki tek bir mutfak kalemi.
/// </summary>
public sealed class KitchenServiceQueueRow
{
    public Guid ItemId { get; set; }

    public Guid TicketId { get; set; }

    public Guid SaleId { get; set; }

    /// <summary>
    /// The table fields are nullable, so a row can carry no table at all.
    /// </summary>
    public Guid? TableId { get; set; }

    public string? TableCode { get; set; }

    public string? TableName { get; set; }

    public Guid ProductId { get; set; }

    public decimal Quantity { get; set; }

    public string? Note { get; set; }

    public int LineNumber { get; set; }

    public KitchenItemStatus Status { get; set; }

    public DateTime? ReadyAtUtc { get; set; }

    public Guid? PickedUpBy { get; set; }

    public string? PickedUpByName { get; set; }

    public DateTime? PickedUpAtUtc { get; set; }

    public short? CourseNo { get; set; }

    public string? ServiceType { get; set; }

    public int? OrderNo { get; set; }

    public string TicketNumber { get; set; } = string.Empty;

    /// <summary>
    /// Starts as "main" when nothing assigns a station.
    /// </summary>
    public string Station { get; set; } = "main";

    public string ProductName { get; set; } = string.Empty;
}
