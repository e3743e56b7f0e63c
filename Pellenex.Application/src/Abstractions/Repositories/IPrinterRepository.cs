/*
 * Declares printer lookups per branch, adding searches by role and by kitchen station to the
 * generic entity repository.
 */
using System;
using System.Collections.Generic;
using Pellenex.Domain.Printing;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن چاپگرهای ثبت‌شده (<see cref="IRepository{TEntity}"/>).</summary>
public interface IPrinterRepository : IRepository<Printer>
{
    System.Threading.Tasks.Task<Printer?> FindActiveByRoleAsync(Guid branchId, PrinterRole role, System.Threading.CancellationToken ct = default);
    /// <summary>
    /// The station id is nullable, so a search may run without a station. The printer result is
    /// also nullable and must be checked.
    /// </summary>
    System.Threading.Tasks.Task<Printer?> FindActiveKitchenPrinterForStationAsync(Guid branchId, Guid? stationId, System.Threading.CancellationToken ct = default);
    System.Threading.Tasks.Task<IReadOnlyList<Printer>> ListByBranchAsync(Guid branchId, System.Threading.CancellationToken ct = default);
}
