namespace Pellenex.Application.Services.Inventory;

// Fire listesinin dışa çıkan sınırı. Ham varlık görünmez; görünüm, stoğun yazıldığı anı belgenin UTC'siyle birlikte verir.
public sealed record StockWasteView(
    Guid Id,
    Guid ProductId,
    string ProductName,
    decimal Quantity,
    string ReasonCode,
    string? Note,
    bool AsRecipe,
    decimal? UnitCost,
    string? CostSource,
    decimal? TotalCost,
    Guid? RecordedBy,
    string? RecordedByName,
    // Stoğun yazıldığı an (UTC).
    DateTime OccurredAtUtc,
    IReadOnlyList<StockDocumentMovementView> Movements);
