using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Common;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// قرارداد عمومی دسترسی به داده برای موجودیت‌ها؛
/// <see cref="SoftDeleteAsync"/> حذف نرم انجام می‌دهد.
/// </summary>
public interface IRepository<T> where T : EntityBase
{
    /// <summary>
    /// Nullable result when no entity has the given id.
    /// </summary>
    Task<T?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Returns every entity of the type in one list, with no paging.
    /// </summary>
    Task<IReadOnlyList<T>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Insert and update are separate calls; there is no upsert here.
    /// </summary>
    Task InsertAsync(T entity, CancellationToken ct = default);
    Task UpdateAsync(T entity, CancellationToken ct = default);
    /// <summary>
    /// Removes by id only; the summary above describes this as a soft delete.
    /// </summary>
    Task SoftDeleteAsync(Guid id, CancellationToken ct = default);
}
