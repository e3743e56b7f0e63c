namespace Pellenex.Application.Services.WebMenu;

/// <summary>Result of one customer-request relay cycle.</summary>
/// <param name="Active"><c>false</c> = the module is off remotely; the caller should stop
/// its relay cadence.</param>
/// <param name="Handled">How many requests were relayed out and reported back in this cycle.</param>
/// <param name="Retry">A relay-out failed; the caller should re-run soon.</param>
/// <param name="Error">The cycle's failure note, if any; otherwise <c>null</c>.</param>
public sealed record WebMenuRelayCycleResult(
    bool Active,
    int Handled,
    bool Retry,
    string? Error);
