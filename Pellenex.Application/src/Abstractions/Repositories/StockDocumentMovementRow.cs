namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Proyección del ledger enriquecido para los totales por documento de stock
/// (solo <c>RefDocumentId</c> no nulo). <paramref name="UnitCost"/> es nulo si el movimiento no tiene costo.
/// </summary>
public sealed record StockDocumentMovementRow(
    Guid RefDocumentId,
    Guid ProductId,
    string ProductName,
    string Type,
    decimal Quantity,
    decimal? UnitCost);
