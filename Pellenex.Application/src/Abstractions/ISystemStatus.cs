namespace Pellenex.Application.Abstractions;

/// <summary>
/// Process-wide tri-state health model (Healthy / Degraded / Offline) so the
/// headless server and EF database init can surface failures without killing
/// the process. Reader exposes
/// <see cref="Database"/> / <see cref="RealtimeHubHost"/> /
/// <see cref="RealtimeHubClient"/>; the Server hosted task and the database
/// initializer call the corresponding writer methods.
/// </summary>
public interface ISystemStatus
{
    /// <summary>
    /// Readers see only the state; the methods that change it live on ISystemStatusWriter.
    /// </summary>
    SubsystemState Database { get; }
    SubsystemState RealtimeHubHost { get; }
    SubsystemState RealtimeHubClient { get; }

    /// <summary>
    /// Fires after any subsystem's state/error actually changes — NOT when a
    /// Set* call is a no-op (same state and same message). The Wpf.App shell
    /// subscribes to this (posting to its UI dispatcher) to drive the friendly
    /// offline-database recovery dialog (see <c>HealthRecoveryWindow</c>).
    /// </summary>
    event EventHandler? Changed;
}

/// <summary>Mutable side of <see cref="ISystemStatus"/> — written by the server host.</summary>
public interface ISystemStatusWriter : ISystemStatus
{
    /// <summary>
    /// Repeating the current state and message is a no-op and raises no Changed event.
    /// </summary>
    void SetDatabase(bool ok, string? error);
    void SetRealtimeHubHost(bool ok, string? error);
    void SetRealtimeHubClient(bool connected, string? error);
}
