namespace Pellenex.Api.RemoteAccess;

/// <summary>Ağ ayarı PUT isteklerinin okuma-karşılaştırma-yazma adımlarını sıraya koyar.</summary>
public sealed class NetworkSettingsLock
{
    /// <summary>
    /// A single permit lets only one PUT read, compare and write the file at a time.
    /// </summary>
    public SemaphoreSlim Semaphore { get; } = new(1, 1);
}
