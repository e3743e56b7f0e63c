/*
 * Holds the sale and kitchen ticket ids; the ticket summaries default to null and both flags
 * default to false.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record AddItemsResponse(
    Guid SaleId,
    Guid KitchenTicketId,
    IReadOnlyList<KitchenTicketSummaryResponse>? KitchenTickets = null,
    bool AppendedToExisting = false,
    bool Held = false);
