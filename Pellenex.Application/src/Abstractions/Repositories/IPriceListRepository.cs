/*
 * Adds to the PriceList repository a default-list lookup whose result may be null.
 */
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IPriceListRepository : IRepository<PriceList>
{
    Task<PriceList?> GetDefaultAsync(CancellationToken ct = default);
}
