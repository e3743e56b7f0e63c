namespace Pellenex.Application.Services.Inventory;

// Üretim listesinin dışa çıkan sınırı. RecipeId her zaman dolu; RecipeVersion bilinmiyorsa boş kalır.
public sealed record ProductionRunView(
    Guid Id,
    Guid ProductId,
    string ProductName,
    Guid RecipeId,
    int? RecipeVersion,
    decimal Quantity,
    decimal ProducedQuantity,
    decimal TotalCost,
    bool CostKnown,
    // Üretilen bir birimin maliyeti.
    decimal? UnitCost,
    Guid? RecordedBy,
    string? RecordedByName,
    // Fişin kesinleştiği anın UTC'si.
    DateTime OccurredAtUtc,
    IReadOnlyList<StockDocumentMovementView> Movements);
