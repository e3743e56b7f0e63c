using Pellenex.Domain.Printing;

namespace Pellenex.Application.Abstractions.Printing;

/// <summary>Checks whether a printer is reachable over the given transport.</summary>
public interface IPrinterProbe
{
    /// <summary>
    /// port is nullable because not every transport kind needs one.
    /// </summary>
    Task<bool> ProbeAsync(PrinterTransportKind kind, string target, int? port, CancellationToken ct = default);
}
