using Pellenex.Domain.Catalog;
using Pellenex.Domain.Kitchen;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// The at-boot full snapshot a station PC needs to decide what it prints:
/// which stations live here, the active rule set, and the product/category graph.
/// </summary>
public sealed record KitchenRoutingSnapshot(
    IReadOnlyList<KitchenStation> Stations,
    IReadOnlyList<KitchenRoutingRule> Rules,
    IReadOnlyList<Product> Products,
    IReadOnlyList<Category> Categories);

/// <summary>
/// The open-ticket pull a station PC does at boot: the tickets and their items,
/// with the time the snapshot was produced.
/// </summary>
public sealed record KitchenBoardSnapshot(
    DateTime? ProducedAtUtc,
    IReadOnlyList<KitchenTicket> Tickets,
    IReadOnlyList<KitchenTicketItem> Items);
