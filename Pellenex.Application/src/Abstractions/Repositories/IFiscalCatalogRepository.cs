using System;
using System.Collections.Generic;

namespace Pellenex.Application.Abstractions.Repositories;

// T1-5 — cross-module fiscal lookups (products/categories/units are Catalog-module entities the
// Fiscal module is NOT allowed to reference directly — Module Map).
public interface IFiscalCatalogRepository
{
    /// <summary>
    /// Takes a batch of ids, so the Fiscal module gets product data through this boundary instead
    /// of referencing Catalog entities.
    /// </summary>
    Task<IReadOnlyList<FiscalProductInfo>> ListProductInfoAsync(IReadOnlyCollection<Guid> productIds,
        CancellationToken ct = default);

    // Active + sale-eligible products the Product Coverage Panel walks — IsDeleted=0 AND
    // IsActive=1 AND SatisEnabled=1. NOT date-window bounded.
    Task<IReadOnlyList<FiscalCoverageProduct>> ListActiveCoverageProductsAsync(CancellationToken ct = default);

    // Unit codes for the given ids — `OlcuBirimiKod`, the printer-facing unit code.
    // Inactive units are included: an existing product's unit must resolve regardless.
    Task<IReadOnlyDictionary<Guid, string>> ListUnitCodesAsync(IReadOnlyCollection<Guid> unitIds,
        CancellationToken ct = default);

    // T2-5 — per-product fiscal section override (Product.FiscalSectionNo; null clears) for the
    // Catalog "Fiscal" product profile panel. Unscoped by id (a product has no branch).
    Task<bool> SetProductSectionAsync(Guid productId, int? sectionNo, Guid? userId,
        CancellationToken ct = default);

    // T3-3 — Cihaz Tipi: a terminal's fiscal mode (empty string = "not configured"); unknown
    // terminal → null.
    Task<string?> GetTerminalFiscalModeAsync(Guid terminalId, CancellationToken ct = default);
    /// <summary>
    /// Writing an empty string stores the "not configured" state that GetTerminalFiscalModeAsync
    /// reports. The bool result lets the caller tell whether the write took effect.
    /// </summary>
    Task<bool> SetTerminalFiscalModeAsync(Guid terminalId, string mode, Guid? userId,
        CancellationToken ct = default);
}
