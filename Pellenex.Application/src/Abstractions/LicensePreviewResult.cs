/*
 * Outcome of previewing a license, with a reason and a set of modules.
 */
namespace Pellenex.Application.Abstractions;

public sealed record LicensePreviewResult(
    bool Success,
    string Reason,
    IReadOnlySet<LicenseModule> Modules);
