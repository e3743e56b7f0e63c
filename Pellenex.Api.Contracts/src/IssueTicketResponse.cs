/*
 * Response carrying the issued ticket's id, with kitchen ticket summaries defaulting to null when
 * omitted.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record IssueTicketResponse(
    Guid TicketId,
    IReadOnlyList<KitchenTicketSummaryResponse>? KitchenTickets = null);
