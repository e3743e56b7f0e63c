/*
 * Bundles a kitchen ticket with its lines for service results.
 */
using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Services.Kitchen;

public sealed record KitchenTicketResult(KitchenTicket Ticket, IReadOnlyList<KitchenTicketItem> Items);
