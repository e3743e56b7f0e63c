using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Abstractions.Repositories;

// Conditional set-ops (TryTransitionItemAsync, TryUndoReadyAsync)
// are single atomic UPDATEs guarded by the expected current status, so a concurrent advance shows
// up as no row changed; the handler reads the row afterwards to tell the causes apart.
public interface IKitchenWorkflowRepository
{
    // Sets Status = to only from the allowed current states. null return = no row changed
    // (already advanced by a concurrent update, not found, or soft-deleted).
    Task<KitchenItemTransition?> TryTransitionItemAsync(Guid itemId,
        IReadOnlyCollection<KitchenItemStatus> allowedFrom, KitchenItemStatus to, Guid? actorId,
        DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Only an item marked ready no earlier than readyNotBeforeUtc can be undone. Null means no row
    /// changed, as with TryTransitionItemAsync.
    /// </summary>
    Task<KitchenItemTransition?> TryUndoReadyAsync(Guid itemId, DateTime readyNotBeforeUtc,
        Guid? actorId, DateTime nowUtc, CancellationToken ct = default);

    Task<IReadOnlyList<KitchenTicket>> ListBoardTicketsAsync(Guid branchId, string? station,
        DateTime sinceUtc, CancellationToken ct = default);

    // Same board read as ListBoardTicketsAsync, also returning a change cursor.
    Task<KitchenBoardSnapshot> ListBoardSnapshotAsync(Guid branchId, string? station,
        DateTime sinceUtc, CancellationToken ct = default);
    /// <summary>
    /// Incremental board read. Pass the cursor from ListBoardSnapshotAsync or from a previous
    /// change read.
    /// </summary>
    Task<KitchenBoardChanges> ListBoardChangesAsync(Guid branchId, string? station,
        DateTime sinceUtc, long? sinceCursor, CancellationToken ct = default);
    Task<IReadOnlyList<KitchenServiceQueueRow>> ListServiceQueueAsync(Guid branchId, CancellationToken ct = default);
}
