namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Outcome of firing one or more sale items to the kitchen.
/// </summary>
/// <param name="SaleId">The sale the items belong to.</param>
/// <param name="FiredSaleItemIds">Items fired by this call.</param>
/// <param name="KitchenTickets">Kitchen tickets opened, one entry per station.</param>
/// <param name="Warnings">Non-fatal warnings.</param>
public sealed record FireSaleItemsResult(
    Guid SaleId,
    IReadOnlyList<Guid> FiredSaleItemIds,
    IReadOnlyList<KitchenTicketSummary> KitchenTickets,
    IReadOnlyList<string> Warnings);
