/*
 * Carries one adjustment exception as a plain settable data holder with no behavior of its own.
 * Its non-nullable strings default to empty text, so a row built without them never holds null
 * text. Its nullable fields stay null unless they are set.
 */
namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// One sale item adjustment of a cancellation kind.
/// </summary>
public sealed class AdjustmentExceptionRow
{
    public string Kind { get; set; } = string.Empty;
    public Guid AdjustmentId { get; set; }
    public Guid SaleId { get; set; }
    public string? SaleNumber { get; set; }
    public string? TableName { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    public string? ReasonName { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public string? ReasonText { get; set; }
    public string KitchenStage { get; set; } = string.Empty;
    public string StockDisposition { get; set; } = string.Empty;
    public Guid ActorUserId { get; set; }
    public string? ActorName { get; set; }
    /// <summary>
    /// Unlike ActorUserId, ApprovedBy is nullable, so a row can exist without an approver;
    /// ApprovedByName pairs with it.
    /// </summary>
    public Guid? ApprovedBy { get; set; }
    /// <summary>Display name for approved_by; null when there is no approver.</summary>
    public string? ApprovedByName { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
