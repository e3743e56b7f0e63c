/*
 * Immutable record of a printer's down flag, optional error and UTC time, keyed by tenant and
 * branch ids.
 */
namespace Pellenex.Application.Services.Printing;

public sealed record PrinterHealthTransition(
    Guid TenantId,
    Guid BranchId,
    Guid PrinterId,
    string PrinterName,
    bool IsDown,
    string? Error,
    DateTime AtUtc);
