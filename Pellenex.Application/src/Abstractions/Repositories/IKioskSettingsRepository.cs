namespace Pellenex.Application.Abstractions.Repositories;

// The existing IAppSettingsRepository (AppConfig.Value) is generic key/value
// and is not used here; the KioskSettings single row gets its own accessor instead.
public interface IKioskSettingsRepository
{
    /// <summary>
    /// Null until the single row has been saved once. UpsertAsync creates it on the first save.
    /// </summary>
    Task<KioskSettingsRow?> GetAsync(CancellationToken ct = default);

    // Read-modify-write upsert of the single row. Masked secrets are a UI concern — the caller
    // merges masked fields before calling this, and masked values are NEVER persisted.
    Task UpsertAsync(KioskSettingsRow row, Guid? userId, DateTime nowUtc,
        CancellationToken ct = default);
}
