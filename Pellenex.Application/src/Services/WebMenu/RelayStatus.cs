namespace Pellenex.Application.Services.WebMenu;

/// <summary>A processed relay row's outcome, relayed back to the cloud.</summary>
/// <param name="Ref">The request row's <c>ref</c>.</param>
/// <param name="Status">The row's outcome status.</param>
/// <param name="Message">Optional human note (error / skip reason).</param>
public sealed record RelayStatus(Guid Ref, string Status, string Message);
