using Pellenex.Domain.Common;
using Pellenex.Shared;

namespace Pellenex.Domain.Catalog;

/// <summary>Stock on hand of a product in a branch warehouse.</summary>
public sealed class StockLevel : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public decimal Quantity { get; set; }
    public decimal? ReorderLevel { get; set; }
}

/// <summary>A stock movement; Quantity is negative for outgoing stock.</summary>
public sealed class StockMovement : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid ProductId { get; set; }
    public Guid WarehouseId { get; set; }
    public StockMovementType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal? UnitCost { get; set; }
    public string? Currency { get; set; }
    public RefDocumentType RefDocumentType { get; set; }
    public Guid? RefDocumentId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string? Note { get; set; }
}

/// <summary>Stock movement kinds, stored by name.</summary>
public enum StockMovementType { In, Out, Adjustment, Purchase, Return, Waste, ProductionIn, ProductionOut }

/// <summary>Source document kinds of a stock movement, stored by name (StockAdjustment is written by the sync baseline SQL).</summary>
public enum RefDocumentType { None, Sale, Refund, PurchaseInvoice, Adjustment, Count, Waste, Production, StockAdjustment }

/// <summary>A waste (fire) record; AsRecipe writes off the recipe's ingredients instead of the product.</summary>
public sealed class StockWasteEntry : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid ProductId { get; set; }
    public decimal Quantity { get; set; }
    public string ReasonCode { get; set; } = string.Empty;
    public string? Note { get; set; }
    public bool AsRecipe { get; set; }
    public Guid? RecipeId { get; set; }
    public decimal? UnitCost { get; set; }
    public string? CostSource { get; set; }
    public Guid? RecordedBy { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}

/// <summary>Which products move stock: all but the misc product and the system lines (service charge, cover).</summary>
public static class StockPolicy
{
    public static bool IsStockTracked(Guid productId)
        => productId != WellKnownIds.MiscProduct && !SystemProducts.IsSystem(productId);
}

/// <summary>Waste reason codes the server accepts.</summary>
public static class WasteReasonCodes
{
    public static bool IsValid(string? code) => code is "Expired" or "Damaged" or "Spilled" or "Overproduction" or "Other";
}

/// <summary>Product consumption policies: Direct depletes the product, Recipe its ingredients, None nothing.</summary>
public static class ConsumptionPolicies
{
    public const string Direct = "Direct";
    public const string Recipe = "Recipe";

    /// <summary>Recipe and None stand as they are; anything else (null, legacy values) counts as Direct.</summary>
    public static string Effective(string? policy) => policy is Recipe or "None" ? policy : Direct;

    public static bool IsValid(string? policy) => policy is Direct or Recipe or "None";
}
