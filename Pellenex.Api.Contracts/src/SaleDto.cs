/*
 * Declares the API's sale data shapes: a snapshot of totals, lines and kitchen tickets, plus the
 * request and response for firing sale items.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>Compact sale snapshot.</summary>
public sealed record SaleSnapshotDto(
    Guid SaleId,
    string Status,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal Remaining,
    decimal ChangeGiven,
    long Revision,
    IReadOnlyList<SaleSnapshotLineDto> Lines,
    IReadOnlyList<SaleSnapshotKitchenTicketDto> KitchenTickets,
    int HeldCount = 0);

/// <summary>
/// Only RequestId must be supplied, though it may be null; SaleItemIds and CourseNo default to
/// null.
/// </summary>
public sealed record FireSaleItemsRequest(
    Guid? RequestId,
    IReadOnlyList<Guid>? SaleItemIds = null,
    int? CourseNo = null);

/// <summary>
/// Warnings are returned as plain strings next to the fired item ids and ticket summaries.
/// </summary>
public sealed record FireSaleItemsResponse(
    Guid SaleId,
    IReadOnlyList<Guid> FiredSaleItemIds,
    IReadOnlyList<KitchenTicketSummaryResponse> KitchenTickets,
    IReadOnlyList<string> Warnings);
