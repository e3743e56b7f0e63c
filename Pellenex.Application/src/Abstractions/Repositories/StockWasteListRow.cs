namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Registro de merma en la bandeja de personal (lectura cruda; la vista deriva etiquetas).
/// </summary>
public sealed record StockWasteListRow(
    Guid Id,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string ReasonCode,
    string? Note,
    bool AsRecipe,
    decimal? UnitCost,
    string CostSource,
    Guid? RecordedBy,
    string? RecordedByName,
    DateTime OccurredAtUtc);
