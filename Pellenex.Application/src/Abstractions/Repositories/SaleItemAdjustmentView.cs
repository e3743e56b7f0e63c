namespace Pellenex.Application.Abstractions.Repositories;

// C10/R6 / pellenex-2.2 residual: the purchased-item edit history as the customer sees it - the
// void-only surface this replaces disclosed a cancellation and said nothing about an edit. Every
// kitchen-sale adjustment (fire confession, edit confession, item-level void) for one sale,
// oldest first, ready to hand to the customer on a separate print.
public sealed record SaleItemAdjustmentView(
    string Kind,
    string? ProductName,
    decimal Quantity,
    decimal Amount,
    string ReasonCode,
    string? ReasonName,
    string? ReasonText,
    string? KitchenStage,
    string? StockDisposition,
    string? ActorName,
    string? ApprovedByName,
    DateTime CreatedAtUtc);
