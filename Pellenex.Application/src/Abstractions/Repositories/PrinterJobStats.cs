using System;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Per-printer job count + "failed / uncertain" count for the trailing
/// report window. Distinct from the table-driver "failure" of <see
/// cref="Pellenex.Domain.Printing.PrintJobStatus.Failed"/> — this is the
/// device-facing signal cashiers and managers watch to catch a printer
/// that quietly stopped producing tickets.
/// </summary>
public sealed record PrinterJobStats(
    Guid PrinterId,
    string Name,
    string Role,
    int TotalJobs,
    int FailedOrUncertainJobs);
