/*
 * Response records returning a checkout's sale id and per-station kitchen ticket summaries;
 * PrintStatus is null when omitted.
 */
namespace Pellenex.Api.Contracts.Dto;

// ---- Responses ----
public sealed record CheckoutResponse(Guid SaleId);

public sealed record KitchenTicketSummaryResponse(
    Guid Id,
    string Number,
    string Station,
    string StationName,
    int ItemCount,
    string? PrintStatus = null);
