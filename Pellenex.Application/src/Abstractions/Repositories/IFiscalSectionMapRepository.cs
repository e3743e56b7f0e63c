using Pellenex.Application.Fiscal;

namespace Pellenex.Application.Abstractions.Repositories;

// T2-3 / T3-2 — the Catalog "Fiscal" panel's store. FiscalSectionMap is FORM-REFERENCE DATA — a
// POS cannot map a section (Module Map). Two row kinds share one table:
//  • IsRateMap = 1: rate → section (CategoryId null), optionally terminal-scoped.
//  • IsRateMap = 0: (Category × rate) → section, always for one terminal.
public interface IFiscalSectionMapRepository
{
    Task<IReadOnlyList<FiscalSectionMapEntry>> ListByTerminalAsync(Guid terminalId,
        CancellationToken ct = default);

    /// <summary>
    /// Writes a rate row (IsRateMap = 1, CategoryId null). sectionNo is nullable here but not in
    /// UpsertCategoryMapAsync.
    /// </summary>
    Task SetRateMapAsync(Guid terminalId, int taxRateBp, int? sectionNo, Guid? userId,
        CancellationToken ct = default);
    /// <summary>
    /// Writes a category row (IsRateMap = 0). It is always tied to this terminal and needs a
    /// concrete section. Removal goes through DeleteCategoryMapAsync.
    /// </summary>
    Task UpsertCategoryMapAsync(Guid terminalId, Guid categoryId, int taxRateBp, int sectionNo,
        Guid? userId, CancellationToken ct = default);

    // Deletes the category map (not a soft delete — FiscalSectionMap has NO IsDeleted column);
    // taxRateBp null deletes every rate of the category. Returns rows removed.
    Task<int> DeleteCategoryMapAsync(Guid terminalId, Guid categoryId, int? taxRateBp,
        CancellationToken ct = default);
}
