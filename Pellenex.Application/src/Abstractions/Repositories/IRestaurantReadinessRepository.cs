using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن فقط‌خواندنی آمادگی رستوران.
/// </summary>
public interface IRestaurantReadinessRepository
{
    /// <summary>
    /// تصویر آمادگی یک شعبه از <paramref name="sinceUtc"/> را بارگذاری می‌کند.
    /// </summary>
    Task<RestaurantReadinessSnapshot> LoadAsync(Guid branchId, DateTime sinceUtc, CancellationToken ct = default);
}
