namespace Pellenex.Application.Services.Catalog;

/// <summary>Bir ürünün harcama politikası.</summary>
public sealed record ConsumptionPolicyView(Guid ProductId, string ConsumptionPolicy);

/// <summary>Reçete gövde satırı girdisi.</summary>
public sealed record RecipeLineInput(
    Guid IngredientProductId,
    decimal Quantity,
    Guid? UnitId = null,
    decimal? ConversionFactor = null,
    decimal? WastePercent = null,
    int? SortOrder = null);

/// <summary>Reçete versiyon girdisi (yönetici editörü).</summary>
public sealed record RecipeVersionInput(
    decimal? YieldQuantity,
    string? Note,
    IReadOnlyList<RecipeLineInput> Lines);

/// <summary>Reçete satırı okuma görünümü.</summary>
public sealed record RecipeLineView(
    Guid Id,
    Guid IngredientProductId,
    string IngredientName,
    decimal Quantity,
    Guid? UnitId,
    decimal ConversionFactor,
    decimal WastePercent,
    int SortOrder,
    decimal PerPortionStockQuantity);
