using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Services.Kitchen;

/// <summary>
/// Recomputes the ticket-level status as an aggregate of its kitchen lines and
/// stores it when it changed.
/// </summary>
internal static class KitchenTicketRollup
{
    public static async Task<IReadOnlyList<KitchenTicketItem>> ApplyAsync(
        KitchenTicket ticket,
        IKitchenTicketRepository tickets,
        IKitchenTicketItemRepository items,
        DateTime nowUtc,
        Guid? actorId,
        CancellationToken ct)
    {
        var lines = await items.ListByTicketAsync(ticket.Id, ct).ConfigureAwait(false);
        var aggregate = KitchenStatusRules.ComputeTicketStatus(lines.Select(l => l.Status));

        // The ticket is written only when the aggregate changes. An unchanged status keeps the
        // earlier UpdatedBy.
        if (ticket.Status != aggregate)
        {
            ticket.Status = aggregate;
            // Delivering every line closes the ticket, after which TicketClosed rejects further
            // changes (a Ready ticket stays open for undo-ready and delivery). The ??= operator
            // keeps the first close time.
            if (aggregate == KitchenTicketStatus.Delivered)
                ticket.ClosedAtUtc ??= nowUtc;
            ticket.UpdatedBy = actorId;
            await tickets.UpdateAsync(ticket, ct).ConfigureAwait(false);
        }

        return lines;
    }
}
