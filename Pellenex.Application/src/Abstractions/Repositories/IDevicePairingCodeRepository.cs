using Pellenex.Domain.Identity;

namespace Pellenex.Application.Abstractions.Repositories;

// Device-linking codes / OTP (DevicePairingCode). The (id, branchId) join on
// User is done by the caller (service code) — this repository only owns the pairing-code table.
// All state transitions (consume / register failure) are single atomic SQL statements so
// concurrent auth calls serialize per pairing code instead of lost-updating.
public interface IDevicePairingCodeRepository : IRepository<DevicePairingCode>
{
    // WITH (UPDLOCK, ROWLOCK) scan over active codes. Code equality itself happens after the load
    // so the lock + read-then-compare sequence is identical on both providers.
    Task<IReadOnlyList<DevicePairingCode>> ListActiveForUpdateAsync(DateTime nowUtc,
        CancellationToken ct = default);

    // Atomic ExpiresAtUtc >= @now AND ConsumedAtUtc IS NULL CAS.
    Task<bool> TryConsumeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);

    // Atomic Attempts+1 and lock transition.
    Task<bool> TryRegisterFailureAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);
}
