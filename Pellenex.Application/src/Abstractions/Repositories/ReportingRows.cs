namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Bir vardiyanın Z raporu toplamları. CashInAmount bütün PayIn'leri içerir (CustomerCollectionCash ve
/// GiftCardLoadCash onun parçasıdır); her PayOut ya CashRefundAmount ya CashOutAmount'tadır.
/// </summary>
public sealed class ShiftAggregate
{
    public decimal CashTipAmount { get; set; }
    public decimal CardTipAmount { get; set; }
    public decimal ForeignCashApplied { get; set; }
    public decimal ForeignCashTendered { get; set; }
    public int SalesCount { get; set; }
    public int RefundCount { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal OtherAmount { get; set; }
    public decimal RefundAmount { get; set; }
    public decimal CashRefundAmount { get; set; }
    public decimal CashInAmount { get; set; }
    public decimal CashOutAmount { get; set; }
    public decimal CustomerCollectionCash { get; set; }
    public decimal CustomerCollectionCard { get; set; }
    public decimal GiftCardLoadCash { get; set; }
    public decimal GiftCardLoadCard { get; set; }
    public decimal GiftCardSpent { get; set; }
    public decimal TotalRevenue { get; set; }
    public List<ForeignCashRow> ForeignCash { get; set; } = new();

    /// <summary>
    /// Çekmecede olması gereken TL: açılış + nakit tahsilat + kasa girişi − nakit iade − kasa çıkışı
    /// + nakit bahşiş − alınan dövizin TL karşılığı (DrawerAdjustment ile aynı).
    /// </summary>
    public decimal ExpectedCash(decimal openingCash) =>
        openingCash + CashAmount + CashInAmount - CashRefundAmount - CashOutAmount + CashTipAmount - ForeignCashTendered;
}

/// <summary>Bir para biriminde alınan döviz: tutarı, satışa uygulanan TL ve alınanın TL karşılığı.</summary>
public sealed class ForeignCashRow
{
    public string Currency { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal AppliedTry { get; set; }
    public decimal TenderedTry { get; set; }
}

public sealed class DailyAggregate
{
    public decimal TotalRevenue { get; set; }
    public int SalesCount { get; set; }
    public decimal CashSplit { get; set; }
    public decimal CardSplit { get; set; }
    public decimal CreditSplit { get; set; }
    public int OpenTableCount { get; set; }
    public decimal PendingTableRevenue { get; set; }
    public decimal CreditOutstanding { get; set; }
    public int CreditCustomerCount { get; set; }
}

public sealed class HourBucket
{
    public int Hour { get; set; }
    public decimal Revenue { get; set; }
    public int Sales { get; set; }
}

public sealed class TopProduct
{
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Revenue { get; set; }
}

/// <summary>Maliyet alanları, alış fiyatı bilinmeyen üründe boştur.</summary>
public sealed class ProductSalesRow
{
    public string Name { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal NetRevenue { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? TotalCost { get; set; }
    public decimal? Profit { get; set; }
}

public sealed class ProductCorrelationRow
{
    public Guid ProductAId { get; set; }
    public string ProductA { get; set; } = string.Empty;
    public Guid ProductBId { get; set; }
    public string ProductB { get; set; } = string.Empty;
    public int TogetherCount { get; set; }
    public int ProductASaleCount { get; set; }
    public decimal Confidence { get; set; }
}

/// <summary>Kategoride alış fiyatı bilinmeyen bir satır varsa maliyet ve kâr boştur.</summary>
public sealed class CategorySalesRow
{
    public string Name { get; set; } = string.Empty;
    public int SalesCount { get; set; }
    public decimal Quantity { get; set; }
    public decimal NetRevenue { get; set; }
    public decimal? TotalCost { get; set; }
    public decimal? Profit { get; set; }
}

public sealed class StockMovementReportRow
{
    public DateTime OccurredAtUtc { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal? UnitCost { get; set; }
    public string? RefDocumentType { get; set; }
}

public sealed class RefundSummary
{
    public int Count { get; set; }
    public decimal Amount { get; set; }
}

public sealed class DashboardDailyRevenueRow
{
    public DateOnly Date { get; set; }
    public decimal Revenue { get; set; }
}

public sealed class DashboardDuePaymentRow
{
    public string SupplierName { get; set; } = string.Empty;
    public string InvoiceNo { get; set; } = string.Empty;
    public DateOnly DueDate { get; set; }
    public decimal GrandTotal { get; set; }
}

public sealed class DashboardRecentSaleRow
{
    public string Number { get; set; } = string.Empty;
    public decimal GrandTotal { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

public sealed class TaxRateRow
{
    public decimal Rate { get; set; }
    public decimal Base { get; set; }
    public decimal Tax { get; set; }
}

public sealed class BranchSalesRow
{
    public Guid BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public string BranchCode { get; set; } = string.Empty;
    public int SalesCount { get; set; }
    public decimal Revenue { get; set; }
}

public sealed class PaymentMethodRow
{
    public string Method { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int Count { get; set; }
}

public sealed class CashierPerfRow
{
    public Guid CashierId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SalesCount { get; set; }
    public decimal Revenue { get; set; }
    public decimal RefundAmount { get; set; }
}

public sealed class LowStockRow
{
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal ReorderLevel { get; set; }
}

/// <summary>Vardiya listesi satırı; ExpectedCash kapanışta yazılır, açık vardiyada boştur.</summary>
public sealed class ShiftListRow
{
    public Guid Id { get; set; }
    public Guid CashierId { get; set; }
    public string CashierName { get; set; } = string.Empty;
    public Guid TerminalId { get; set; }
    public string TerminalCode { get; set; } = string.Empty;
    public DateTime OpenedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public decimal OpeningCash { get; set; }
    public decimal? ExpectedCash { get; set; }
    public decimal? ClosingCashCounted { get; set; }
    public decimal? Variance { get; set; }
    public bool AutoClosed { get; set; }
    public DateTime? CountedLaterAtUtc { get; set; }
    public int SalesCount { get; set; }
    public decimal GrossSales { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal OtherAmount { get; set; }
    public decimal RefundAmount { get; set; }
    public decimal CashRefundAmount { get; set; }
    public decimal CashInAmount { get; set; }
    public decimal CashOutAmount { get; set; }
    public decimal DrawerAdjustment { get; set; }
}

/// <summary>Gün sonu: penceredeki bir satış (IsPartial: ödemesi pencerede, kapanışı dışarıda).</summary>
public sealed class EndOfDaySaleRow
{
    public Guid Id { get; set; }
    public DateTime AtUtc { get; set; }
    public string Number { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public string? Place { get; set; }
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    public decimal OnAccount { get; set; }
    public decimal Other { get; set; }
    public string? OtherNames { get; set; }
    public bool IsPartial { get; set; }
}

public sealed class EndOfDayRefundRow
{
    public DateTime AtUtc { get; set; }
    public string Number { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public string? OriginalNumber { get; set; }
    public Guid OriginalSaleId { get; set; }
    public string? Reason { get; set; }
    public decimal Amount { get; set; }
    public string RefundMethod { get; set; } = string.Empty;
    public decimal CashAmount { get; set; }
    public decimal AccountAmount { get; set; }
}

public sealed class EndOfDayTaxRow
{
    public decimal Rate { get; set; }
    public decimal Base { get; set; }
    public decimal Tax { get; set; }
}

public sealed class EndOfDayShiftRow
{
    public Guid Id { get; set; }
    public Guid TerminalId { get; set; }
    public string TerminalName { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public DateTime OpenedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public decimal? ExpectedCash { get; set; }
    public decimal? CountedCash { get; set; }
    public decimal? Variance { get; set; }
    public bool AutoClosed { get; set; }
}

public sealed class EndOfDayTerminalRow
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

/// <summary>Gün sonu: kasaya giren veresiye tahsilatı (Method: Cash ya da Card).</summary>
public sealed class EndOfDayCollectionRow
{
    public DateTime AtUtc { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CashierName { get; set; } = string.Empty;
    public string Method { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Note { get; set; }
}
