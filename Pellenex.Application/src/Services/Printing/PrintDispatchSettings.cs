namespace Pellenex.Application.Services.Printing;

/// <summary>
/// Dağıtıcının kullandığı kuyruk yapılandırması (salt okunur görünüm).
/// </summary>
public sealed record PrintDispatchSettings(int MaxAttempts, int FailoverAfterConnectFailures = 2);
