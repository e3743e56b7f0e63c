using Pellenex.Domain.Common;

namespace Pellenex.Domain.Inventory;

/// <summary>Stock count status, stored as its member name; counts start Open.</summary>
public enum StockCountStatus
{
    Open,
    Completed,
    Cancelled,
}

/// <summary>Stock count of a warehouse; CompletedAtUtc is set when it is completed. The repository sets TenantId and the timestamps on insert.</summary>
public sealed class StockCount : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid WarehouseId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? Note { get; set; }
    public StockCountStatus Status { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}

/// <summary>Counted and expected quantity of one product in a stock count.</summary>
public sealed class StockCountItem : EntityBase
{
    public Guid StockCountId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductNameSnapshot { get; set; } = string.Empty;
    public decimal ExpectedQty { get; set; }
    public decimal CountedQty { get; set; }
}
