using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// مخزن ناموجودی موقت کالا در هر شعبه.
/// </summary>
public interface IProductAvailabilityRepository : IRepository<ProductAvailability>
{
    /// <summary>
    /// رکورد را برای به‌روزرسانی قفل می‌کند؛ اگر نباشد ایجاد می‌کند.
    /// </summary>
    Task<ProductAvailability> GetForUpdateAsync(Guid branchId, Guid productId, CancellationToken ct = default);

    /// <summary>ناموجودهای فعال یک شعبه را می‌آورد.</summary>
    Task<IReadOnlyList<UnavailableProductRow>> ListActiveByBranchAsync(Guid branchId, DateTime nowUtc, CancellationToken ct = default);
}
