namespace Pellenex.Application.Abstractions;

/// <summary>
/// Persists the customer's license key locally (Windows Credential Locker,
/// same storage as tenant payloads) so it survives restarts and can be
/// presented again when the key store is unreachable.
/// </summary>
public interface ILicenseKeyStore
{
    /// <summary>Saves the key, replacing any previous one.</summary>
    void Save(string key);

    /// <summary>The stored key, or null when none is saved.</summary>
    string? Load();
}
