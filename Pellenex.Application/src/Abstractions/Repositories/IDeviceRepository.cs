using Pellenex.Domain.Identity;

namespace Pellenex.Application.Abstractions.Repositories;

// Devices + device-linking codes/OTP (Devices / DevicePairingCodes). Every
// loginDevice / validateDevice call needs the device handler, so the pairing-code methods stay
// here as well. `nowUtc` is passed by the caller — no DB DEFAULT vs entity-initializer timestamp mix.
public interface IDeviceRepository : IRepository<Device>
{
    // sp_CIHAZ_LISTELE_WEB — joined projection for the manager list screen.
    Task<IReadOnlyList<DeviceManagementRow>> ListManagementAsync(CancellationToken ct = default);
    /// <summary>
    /// Active means not expired at nowUtc and not consumed, the same test as the scan below. A code
    /// whose ExpiresAtUtc equals nowUtc still counts. The caller supplies nowUtc, so this count and
    /// a later scan can use the same instant.
    /// </summary>
    Task<int> CountActivePairingCodesAsync(DateTime nowUtc, CancellationToken ct = default);

    // sp_CIHAZ_OLUSTUR / sp_CIHAZ_BAGLA Step 1: WITH (UPDLOCK, ROWLOCK) scan over active codes
    // (ExpiresAtUtc >= now, ConsumedAtUtc IS NULL).
    Task<IReadOnlyList<DevicePairingCode>> ListActivePairingCodesForUpdateAsync(DateTime nowUtc,
        CancellationToken ct = default);

    // Atomic ExpiresAtUtc >= @now AND ConsumedAtUtc IS NULL CAS.
    Task<bool> TryConsumePairingCodeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);

    // Atomic Attempts+1 and lock transition.
    Task<bool> TryRegisterPairingFailureAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);

    // Atomic touch after validateDevice — sp_CIHAZ_DOGRULA.
    Task UpdateLastSeenAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);

    // IsDeleted=0 AND Status='A' device load — sp_CIHAZ_DOGRULA, sp_CIHAZ_SEANS_KAPAT,
    // sp_CIHAZ_SYNC_INIT.
    Task<Device> GetForAuthenticationAsync(Guid id, CancellationToken ct = default);

    // Status='I', stamps the revocation columns.
    Task RevokeAsync(Guid id, DateTime nowUtc, Guid? revokedBy, string? reason,
        CancellationToken ct = default);
}
