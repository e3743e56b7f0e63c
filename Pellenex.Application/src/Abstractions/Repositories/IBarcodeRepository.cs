using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to <see cref="Barcode"/> tenant rows. INVARIANT: every zero-result
/// lookup (<see cref="GetByCodeAsync"/>, <see cref="ListByProductAsync"/>
/// empty lists included) is a pipeline TIMEOUT, never evidence that a code
/// or product is unknown — a raw repository miss is still unproven locally
/// (VeriCheckStrategy H2.4). No use case may treat a repository null/empty
/// as an authoritative knownness answer; decisions belong in the domain
/// layer (Pellenex.Domain.Catalog.ProductResolver.Resolve), which must be
/// proven on this query's outcome first.
/// </summary>
public interface IBarcodeRepository : IRepository<Barcode>
{
    /// <summary>The active barcode with the exact code, or null.</summary>
    Task<Barcode?> GetByCodeAsync(string code, CancellationToken ct = default);

    /// <summary>Active barcodes of one product.</summary>
    Task<IReadOnlyList<Barcode>> ListByProductAsync(Guid productId, CancellationToken ct = default);
}
