/*
 * Carries one kitchen ticket line as a response record, with a product name snapshot, quantity,
 * status, and per-stage timestamps and actors.
 */
using Pellenex.Domain.Kitchen;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Only the first ten members are required; the rest default to null, except VoidedQuantity, which
/// defaults to 0m so that an unvoided line reads as zero voided.
/// </summary>
public sealed record KitchenTicketItemResponse(
    Guid Id,
    Guid TicketId,
    Guid SaleItemId,
    Guid ProductId,
    string ProductNameSnapshot,
    decimal Quantity,
    string? Note,
    KitchenItemStatus Status,
    DateTime? PreparedAtUtc,
    int LineNumber,
    string? ModifiersText = null,
    DateTime? StartedAtUtc = null,
    DateTime? ReadyAtUtc = null,
    DateTime? PickedUpAtUtc = null,
    Guid? PickedUpBy = null,
    DateTime? DeliveredAtUtc = null,
    Guid? DeliveredBy = null,
    decimal VoidedQuantity = 0m,
    string? VoidReason = null,
    DateTime? VoidedAtUtc = null,
    Guid? VoidedBy = null,
    long? RowVersion = null,
    int? SeatNo = null,
    int? CourseNo = null,
    string? ServiceType = null,
    int? OrderNo = null);
