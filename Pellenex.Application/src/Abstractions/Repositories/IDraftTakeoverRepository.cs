using Pellenex.Domain.Identity;

namespace Pellenex.Application.Abstractions.Repositories;

// Idempotency find for TakeoverDraft retry storms.
public interface IDraftTakeoverRepository
{
    // DraftTakeover is append-only (no soft delete/update transitions). FindAsync is the idempotent
    // retry lookup; TryInsertAsync relies on the unique (DeviceId, ToUserId, LocalDraftId)
    // race-arbitration catch to return the existing row on a concurrent duplicate.
    Task<DraftTakeover?> FindAsync(Guid deviceId, Guid toUserId, string localDraftId, CancellationToken ct = default);

    // Returns `created=false` when a race loser lands on the unique
    // (DeviceId, ToUserId, LocalDraftId) race-arbitration catch — the existing row is filled into
    // `entity.Id` so the caller can return the canonical activity without re-reading.
    Task<bool> TryInsertAsync(DraftTakeover entity, CancellationToken ct = default);

    // Manager listing + LocalDraftId search — GET /v1/draft-takeovers.
    Task<IReadOnlyList<DraftTakeoverRow>> ListAsync(DraftTakeoverFilter filter, CancellationToken ct = default);
}
