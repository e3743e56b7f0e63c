/*
 * Declares barcode-keyed storage for reference products, plus a catalog version string and item
 * count kept as metadata.
 */
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن کاتالوگ مرجع کالا بر پایهٔ بارکد.</summary>
public interface IReferenceProductRepository : IRepository<ReferenceProduct>
{
    Task<ReferenceProduct?> GetByBarcodeAsync(string barcode, CancellationToken ct = default);
    /// <summary>
    /// The upsert is keyed by barcode rather than by entity id.
    /// </summary>
    Task UpsertByBarcodeAsync(ReferenceProduct entity, CancellationToken ct = default);
    Task<string?> GetMetaVersionAsync(CancellationToken ct = default);
    Task SetMetaAsync(string version, int itemCount, CancellationToken ct = default);
}
