/*
 * Carries one kitchen ticket and its items as an immutable positional record, reusing the domain
 * status type imported here.
 */
using Pellenex.Domain.Kitchen;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// The last five parameters default to null, so construction calls may leave them out.
/// </summary>
public sealed record KitchenTicketResponse(
    Guid Id,
    Guid SaleId,
    Guid? TableId,
    string Number,
    string Station,
    KitchenTicketStatus Status,
    DateTime OpenedAtUtc,
    DateTime? ClosedAtUtc,
    string? Note,
    IReadOnlyList<KitchenTicketItemResponse> Items,
    string? StationName = null,
    long? RowVersion = null,
    int? CourseNo = null,
    string? ServiceType = null,
    int? OrderNo = null
);
