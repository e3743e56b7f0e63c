using System;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن اطلاعات غذایی کالا
/// <see cref="ProductFoodInfo"/>
/// </summary>
public interface IProductFoodInfoRepository : IRepository<ProductFoodInfo>
{
    /// <summary>
    /// Keyed by product id rather than by the entity id used by GetByIdAsync; the result is
    /// nullable.
    /// </summary>
    Task<ProductFoodInfo?> GetByProductAsync(Guid productId, CancellationToken ct = default);
}
