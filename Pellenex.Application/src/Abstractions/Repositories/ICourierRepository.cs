using Pellenex.Domain.Sales;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to <see cref="Courier"/> tenant rows (restoran paket — spec 2.4
/// promoted the Migration-13 courier write/list engine to a first-class
/// entity). Adds to the general <see cref="IRepository{TEntity}"/> surface a
/// single unordered "any active?" query.
/// </summary>
public interface ICourierRepository : IRepository<Courier>
{
    /// <summary>
    /// True iff at least one <see cref="Courier"/> row is currently active
    /// (DeletedAt == null within the scoped query filter). The ONE unordered
    /// query the settings factory flag needs — "is there ANY courier option
    /// worth showing" — never ordered or paged.
    /// </summary>
    Task<bool> AnyActiveAsync(CancellationToken ct = default);
}
