using Pellenex.Domain.Printing;

namespace Pellenex.Application.Abstractions.Printing;

/// <summary>Creates the transport for a configured printer.</summary>
public interface IReceiptTransportFactory
{
    /// <summary>
    /// Takes the same kind, target and port as IPrinterProbe.ProbeAsync.
    /// </summary>
    IReceiptTransport Create(PrinterTransportKind kind, string target, int? port);
}
