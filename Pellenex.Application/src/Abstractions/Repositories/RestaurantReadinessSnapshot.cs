using Pellenex.Domain.Entities;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Snapshot of the restaurant's operating readiness. Pure read data.
/// </summary>
public sealed record RestaurantReadinessSnapshot(
    int ActiveTables,
    int TablesWithoutSection,
    int ActiveStations,
    IReadOnlyList<string> StationsWithoutPrinter,
    IReadOnlyList<string> CategoriesWithoutRouting,
    IReadOnlyList<PrinterJobStats> Printers,
    int ActiveDevices,
    int ActiveServiceStaff,
    int ActiveManagers);
