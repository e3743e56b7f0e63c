namespace Pellenex.Application.Services.Sales;

/// <summary>Taşınacak satış kalemi ve miktarı.</summary>
public sealed record MoveSaleItemLine(Guid SaleItemId, decimal Quantity);
