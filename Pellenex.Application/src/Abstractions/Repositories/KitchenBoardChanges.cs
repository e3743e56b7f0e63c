namespace Pellenex.Application.Abstractions.Repositories;

using Pellenex.Domain.Kitchen;

/// <summary>
/// Mutfak tahtası için tam ya da artımlı okuma sonucu.
/// </summary>
public sealed record KitchenBoardChanges(
    DateTime? ProducedAtUtc,
    long Cursor,
    bool Full,
    IReadOnlyList<KitchenTicket> Tickets,
    IReadOnlyList<KitchenTicketItem> Items,
    IReadOnlyList<Guid> RemovedTicketIds)
{
    /// <summary>
    /// Declared long, matching the type of Cursor, so comparing the two needs no cast.
    /// </summary>
    public const long MaxCursorLagXids = 5000000L;
}
