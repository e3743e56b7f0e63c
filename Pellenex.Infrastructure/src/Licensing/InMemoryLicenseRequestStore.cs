using Pellenex.Application.Abstractions;

namespace Pellenex.Infrastructure.Licensing;

// In-process only: the pending request is not kept across a restart.
public sealed class InMemoryLicenseRequestStore : ILicenseRequestStore
{
    private StoredLicenseRequest? _value;
    /// <summary>
    /// Save replaces any earlier request; only one is held.
    /// </summary>
    public void Save(StoredLicenseRequest request) => _value = request;
    public StoredLicenseRequest? Load() => _value;
    public void Clear() => _value = null;
}
