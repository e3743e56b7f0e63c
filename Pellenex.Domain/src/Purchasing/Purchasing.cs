using Pellenex.Domain.Common;

namespace Pellenex.Domain.Purchasing;

/// <summary>A purchase invoice; IsOnAccount adds GrandTotal to the supplier balance, AffectsCost updates product costs.</summary>
public sealed class PurchaseInvoice : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid? SupplierId { get; set; }
    public string? InvoiceNo { get; set; }
    public DateOnly InvoiceDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public bool IsOnAccount { get; set; }
    public bool TaxInclusive { get; set; }
    public bool AffectsCost { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Note { get; set; }
}

/// <summary>A line of a purchase invoice; LineTotal is net of discount and tax.</summary>
public sealed class PurchaseInvoiceItem : EntityBase
{
    public Guid PurchaseInvoiceId { get; set; }
    public int LineNumber { get; set; }
    public Guid ProductId { get; set; }
    public string ProductNameSnapshot { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TaxRate { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>A payment made to a supplier.</summary>
public sealed class SupplierPayment : EntityBase
{
    public Guid SupplierId { get; set; }
    public decimal Amount { get; set; }
    public DateTime PaidAtUtc { get; set; }
    public string? Note { get; set; }
}
