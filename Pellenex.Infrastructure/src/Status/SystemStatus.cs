using Pellenex.Application.Abstractions;

namespace Pellenex.Infrastructure.Status;

/// <summary>
/// Holds the latest known state of each subsystem and notifies listeners when
/// one changes. Intentionally holds no EF, WPF or HTTP references, so a probe
/// running in the background can write without depending on any UI thread.
/// </summary>
internal sealed class SystemStatus : ISystemStatusWriter, ISystemStatus
{
    /// <summary>
    /// Each state stays Unknown until its first probe writes.
    /// </summary>
    private SubsystemState _database = SubsystemState.Unknown;
    private SubsystemState _hubHost = SubsystemState.Unknown;
    private SubsystemState _hubClient = SubsystemState.Unknown;

    public SubsystemState Database => _database;
    public SubsystemState RealtimeHubHost => _hubHost;
    public SubsystemState RealtimeHubClient => _hubClient;

    public event EventHandler? Changed;

    public void SetDatabase(bool ok, string? error)
    {
        _database = new SubsystemState(ok, error);
        Raise();
    }

    public void SetRealtimeHubHost(bool ok, string? error)
    {
        _hubHost = new SubsystemState(ok, error);
        Raise();
    }

    /// <summary>
    /// The connected flag is stored in the same slot as ok.
    /// </summary>
    public void SetRealtimeHubClient(bool connected, string? error)
    {
        _hubClient = new SubsystemState(connected, error);
        Raise();
    }

    /// <summary>
    /// Raised on every set, even when nothing changed, and on the writer's thread; handlers that
    /// touch UI must marshal themselves.
    /// </summary>
    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
