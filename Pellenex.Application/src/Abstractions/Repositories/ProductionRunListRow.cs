namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Registro de producción en la bandeja de personal (lectura cruda; la vista deriva etiquetas y costo).
/// </summary>
public sealed record ProductionRunListRow(
    Guid Id,
    Guid ProductId,
    string ProductName,
    Guid RecipeId,
    int? RecipeVersion,
    decimal Quantity,
    decimal ProducedQuantity,
    decimal TotalCost,
    bool CostKnown,
    Guid? RecordedBy,
    string? RecordedByName,
    DateTime OccurredAtUtc);
