namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Gönderilmiş bir satırın tüketim olayı sayısı 1 değil (hiç ya da birden çok düşüm).</summary>
public sealed class ConsumptionEventMismatchRow
{
    public Guid SaleId { get; set; }
    public Guid SaleItemId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string ConsumptionPolicy { get; set; } = string.Empty;
    public int EventCount { get; set; }
    public DateTime FiredAtUtc { get; set; }
}

/// <summary>Reçetesi bulunmadan tüketilen satış satırı.</summary>
public sealed class MissingRecipeRow
{
    public Guid SaleId { get; set; }
    public Guid SaleItemId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}

/// <summary>Maliyeti bilinmeden tüketilen hammadde.</summary>
public sealed class UnknownCostIngredientRow
{
    public Guid IngredientProductId { get; set; }
    public string IngredientName { get; set; } = string.Empty;
    public int EntryCount { get; set; }
    public decimal TotalQuantity { get; set; }
}

/// <summary>Stok önbelleği (stock_levels) ile hareket defteri toplamı arasındaki fark.</summary>
public sealed class StockCacheDifferenceRow
{
    public Guid BranchId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal CachedQuantity { get; set; }
    public decimal LedgerQuantity { get; set; }
    public decimal Difference { get; set; }
}
