namespace Pellenex.Application.Abstractions;

/// <summary>
/// Sequential ticket-number source for restaurant orders. Mirrors
/// <see cref="ISaleNumberGenerator"/>'s pattern: the default
/// implementation (<c>FallbackTicketNumberGenerator</c>) derives
/// <c>{prefix}-{YYYYMMDD}-{NNNNNN}</c> (e.g. "SP-20260712-000001",
/// "SA-20260712-000001") from the current local day's per-prefix
/// count; replaced with a PostgreSQL sequence once the database driver
/// is wired — the interface is unchanged.
/// </summary>
public interface ITicketNumberGenerator
{
    /// <summary>
    /// Next sequential ticket number for the current tenant and local
    /// day, for the given prefix
    /// (<c>OrderTicketNumbers.RestaurantTablePrefix</c> "SP" or
    /// <c>RestaurantServicePrefix</c> "SA").
    /// </summary>
    string Next(string prefix);
}
