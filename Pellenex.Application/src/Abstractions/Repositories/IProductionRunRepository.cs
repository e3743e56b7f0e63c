/*
 * Declares a standalone store for production runs that does not extend the generic repository. It
 * offers fetch by id, insert and a date-range listing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن اسناد تولید.</summary>
public interface IProductionRunRepository
{
    Task<ProductionRun?> GetAsync(Guid id, CancellationToken ct = default);
    Task InsertAsync(ProductionRun run, CancellationToken ct = default);
    /// <summary>
    /// Both range bounds are UTC.
    /// </summary>
    Task<IReadOnlyList<ProductionRunListRow>> ListAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
