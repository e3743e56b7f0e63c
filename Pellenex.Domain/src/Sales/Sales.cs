/*
 * Domain records for sales: sale headers and lines, chosen modifiers, payments, refunds,
 * split-bill groups with their line shares and payment allocations, approval tokens, comp and void
 * audit rows, stock consumption rows, tips, couriers, currency rates and customer addresses. Each
 * entity is a mutable property bag derived from EntityBase, and none of them checks its own values
 * or recomputes totals. Several fields hold status or type codes as plain strings, and the static
 * helpers at the end, together with BillGroup.IsPaid, are what read them. Every one of those
 * checks compares exact, case-sensitive text and treats null as not matching.
 */
using Pellenex.Domain.Common;

namespace Pellenex.Domain.Sales;

/// <summary>Sale (adisyon) header; money fields are decimals rounded by callers. The repository sets TenantId and the timestamps on insert.</summary>
public sealed class Sale : EntityBase
{
    public Guid BranchId { get; set; }
    public string? Number { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public SaleStatus Status { get; set; }
    public Guid CashierId { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid? CustomerId { get; set; }
    public Guid WarehouseId { get; set; }
    public Guid? TableId { get; set; }
    public bool RequiresKitchen { get; set; }
    public DateTime? BillRequestedAtUtc { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// SubTotal, DiscountTotal, TaxTotal, GrandTotal, PaidTotal and ChangeGiven are stored exactly
    /// as assigned; nothing in this class derives them from the SaleItem rows, so code that changes
    /// lines must also update these totals.
    /// </summary>
    public decimal SubTotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidTotal { get; set; }
    public decimal ChangeGiven { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Read through SaleServiceTypes.IsOrder, so only the exact texts "TakeAway" and "Delivery"
    /// make this an order; for example "takeaway" in lower case counts as dine-in.
    /// </summary>
    public string? ServiceType { get; set; }
    /// <summary>
    /// Any string can be stored here; SaleFulfillmentStatuses.IsKnown and IsTerminal are the checks
    /// that give it meaning.
    /// </summary>
    public string? FulfillmentStatus { get; set; }
    /// <summary>
    /// Free text as well; SalePaymentTimings.IsKnown accepts only its two exact values.
    /// </summary>
    public string? PaymentTiming { get; set; }
    public DateTime? PromisedReadyAtUtc { get; set; }
    public int? OrderNo { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? DeliveryNote { get; set; }
    public Guid? CourierId { get; set; }
    public DateTime? DispatchedAtUtc { get; set; }
    public DateTime? DeliveredAtUtc { get; set; }
    public DateTime? FulfillmentUpdatedAtUtc { get; set; }
    public string? ExternalSource { get; set; }
    public string? ExternalRef { get; set; }
    public string? FiscalReceiptNo { get; set; }
    public string? FiscalZNo { get; set; }
    public string? FiscalEkuNo { get; set; }
    public string? FiscalDeviceSerial { get; set; }
    public string? FiscalDocumentUuid { get; set; }
    public Guid? FiscalTransactionId { get; set; }
    /// <summary>
    /// Service charge and cover have separate flags but share a single set of waiver reason, actor,
    /// approver and time fields.
    /// </summary>
    public bool ServiceChargeWaived { get; set; }
    public bool CoverWaived { get; set; }
    public string? ServiceWaiverReason { get; set; }
    public Guid? ServiceWaivedBy { get; set; }
    public Guid? ServiceWaiverApprovedBy { get; set; }
    public DateTime? ServiceWaivedAtUtc { get; set; }
    public bool IsManualEntry { get; set; }
}

/// <summary>Sale line; HasUnit, Unit and ProductName are read-only receipt helpers, not columns.</summary>
public sealed class SaleItem : EntityBase
{
    public Guid SaleId { get; set; }
    public int LineNumber { get; set; }
    public Guid ProductId { get; set; }
    public string? ProductNameSnapshot { get; set; }
    public string? BarcodeUsed { get; set; }
    public Guid UnitId { get; set; }
    public Guid TaxId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal? BaseUnitPrice { get; set; }
    public decimal? ListUnitPrice { get; set; }
    public bool PriceOverridden { get; set; }
    public decimal LineDiscount { get; set; }
    public decimal TaxRate { get; set; }
    public bool TaxInclusive { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public string? Note { get; set; }
    public bool IsComplimentary { get; set; }
    public short? SeatNo { get; set; }
    public short? CourseNo { get; set; }
    /// <summary>
    /// SaleItemPrepStates.IsHeld tests this field, and only the exact text "Held" counts as held.
    /// </summary>
    public string? PrepState { get; set; }
    public DateTime? HeldAtUtc { get; set; }
    public DateTime? FiredAtUtc { get; set; }
    public Guid? FiredBy { get; set; }
    public Guid? ComboParentId { get; set; }
    public bool IsComboHeader { get; set; }
    public Guid? SplitFromSaleItemId { get; set; }
    public string? ModifierSignature { get; set; }
    public Guid? RecipeId { get; set; }
    public string? ConsumptionPolicy { get; set; }
    /// <summary>
    /// Computed on every read by passing ProductId to SystemProducts.KindOf; the value is not
    /// stored on the line.
    /// </summary>
    public string? SystemKind => Pellenex.Shared.SystemProducts.KindOf(ProductId);
    /// <summary>
    /// UnitId is not nullable, so a line without a unit carries Guid.Empty, which is also the value
    /// a new SaleItem starts with; this property turns that into false.
    /// </summary>
    public bool HasUnit => UnitId != Guid.Empty;
    /// <summary>
    /// Returns the same constant text for every line and never looks at UnitId.
    /// </summary>
    public string Unit => "ADET";
    /// <summary>
    /// Turns a null snapshot into an empty string, so receipt code can print the name without a
    /// null check.
    /// </summary>
    public string ProductName => ProductNameSnapshot ?? string.Empty;
}

/// <summary>Modifier option chosen on a sale line, with name snapshots.</summary>
public sealed class SaleItemModifier : EntityBase
{
    public Guid SaleItemId { get; set; }
    public Guid GroupId { get; set; }
    public string GroupNameSnapshot { get; set; } = string.Empty;
    public Guid OptionId { get; set; }
    public string OptionNameSnapshot { get; set; } = string.Empty;
    public decimal PriceDelta { get; set; }
    public bool IsPortion { get; set; }
    public string? ConsumptionSnapshot { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>Payment taken on a sale; Method is stored as text.</summary>
public sealed class Payment : EntityBase
{
    public Guid SaleId { get; set; }
    public PaymentMethod Method { get; set; }
    public Guid? PaymentMethodId { get; set; }
    public decimal Amount { get; set; }
    public string? Currency { get; set; }
    public decimal? ExchangeRate { get; set; }
    public decimal? ForeignAmount { get; set; }
    public string? ForeignCurrency { get; set; }
    public decimal? ForeignEquivalent { get; set; }
    public Guid? GiftCardId { get; set; }
    public Guid? CashSessionId { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
    public string? TerminalRef { get; set; }
    public string? AuthCode { get; set; }
    public string? CardMasked { get; set; }
}

/// <summary>Refund of (part of) a sale; RefundMethod is "Cash", "Card" or null.</summary>
public sealed class Refund : EntityBase
{
    /// <summary>
    /// Starts as an empty string rather than null until a number is assigned.
    /// </summary>
    public string Number { get; set; } = string.Empty;
    public Guid OriginalSaleId { get; set; }
    public Guid CashierId { get; set; }
    public Guid? CashSessionId { get; set; }
    public DateTime IssuedAtUtc { get; set; }
    public string? Reason { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// Like the Sale totals, these are stored values; nothing here sums the RefundItem rows.
    /// </summary>
    public decimal SubTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    /// <summary>
    /// A plain string rather than an enum, so any code that branches on it has to compare text.
    /// </summary>
    public string? RefundMethod { get; set; }
}

/// <summary>Refunded quantity of one sale line.</summary>
public sealed class RefundItem : EntityBase
{
    public Guid RefundId { get; set; }
    public Guid OriginalSaleItemId { get; set; }
    public Guid ProductId { get; set; }
    public string? ProductNameSnapshot { get; set; }
    public Guid? UnitId { get; set; }
    public Guid TaxId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public int LineNumber { get; set; }
}

/// <summary>Split-bill group of a sale; Status is text.</summary>
public sealed class BillGroup : EntityBase
{
    public Guid SaleId { get; set; }
    public string? Label { get; set; }
    public short? SeatNo { get; set; }
    public int SortOrder { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Ordinal, case-sensitive comparison: a Status of "paid" or null gives false.
    /// </summary>
    public bool IsPaid => Status == "Paid";
    public DateTime? PaidAtUtc { get; set; }
}

/// <summary>Share of a sale line allocated to a bill group (ShareNumerator/ShareDenominator of the line).</summary>
public sealed class BillGroupItem : EntityBase
{
    public Guid BillGroupId { get; set; }
    public Guid SaleItemId { get; set; }
    public decimal AllocatedQuantity { get; set; }
    /// <summary>
    /// The line share is the fraction ShareNumerator/ShareDenominator; for example, a line split
    /// evenly three ways gives each group 1 and 3.
    /// </summary>
    public int ShareNumerator { get; set; }
    public int ShareDenominator { get; set; }
    /// <summary>
    /// The allocated money amounts are stored alongside the share and are not recalculated from it
    /// or from the sale line.
    /// </summary>
    public decimal AllocatedGross { get; set; }
    public decimal AllocatedDiscount { get; set; }
    public decimal AllocatedNet { get; set; }
    public decimal AllocatedTax { get; set; }
}

/// <summary>Part of a payment applied to a bill group.</summary>
public sealed class PaymentAllocation : EntityBase
{
    public Guid PaymentId { get; set; }
    public Guid BillGroupId { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>One-time manager approval token (hashed) for a capability.</summary>
public sealed class ActionApproval : EntityBase
{
    public Guid ApproverUserId { get; set; }
    public Guid RequestedBy { get; set; }
    public string Capability { get; set; } = string.Empty;
    public Guid? SaleId { get; set; }
    /// <summary>
    /// Only a hash of the approval token is held here, never the token itself.
    /// </summary>
    public string TokenHash { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime? UsedAtUtc { get; set; }
}

/// <summary>Reason offered for comps and voids; new reasons default to active.</summary>
public sealed class AdjustmentReason : EntityBase
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public bool RequiresApproval { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// A reason created in code is active unless IsActive is cleared explicitly.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>Audit row of a comp or void on a sale line.</summary>
public sealed class SaleItemAdjustment : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid SaleId { get; set; }
    public Guid SaleItemId { get; set; }
    public Guid? KitchenTicketItemId { get; set; }
    /// <summary>
    /// Kind is free text and is not checked against AdjustmentReason.Kind anywhere in this class.
    /// </summary>
    public string Kind { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
    public Guid? ReasonId { get; set; }
    public string? ReasonCode { get; set; }
    public string? ReasonText { get; set; }
    public string? KitchenStage { get; set; }
    public string? StockDisposition { get; set; }
    public Guid ActorUserId { get; set; }
    public Guid? ApprovedBy { get; set; }
    public Guid? ApprovalId { get; set; }
    public Guid? RequestId { get; set; }
}

/// <summary>Stock consumption event row of a sale line; Status is Consumed, MissingRecipe, Reversed or Unknown.</summary>
public sealed class SaleItemConsumption : EntityBase
{
    public Guid SaleItemId { get; set; }
    public Guid EventId { get; set; }
    public Guid? IngredientProductId { get; set; }
    public Guid? RecipeId { get; set; }
    public decimal Quantity { get; set; }
    public decimal? LineQuantity { get; set; }
    public decimal? UnitCost { get; set; }
    public string? CostSource { get; set; }
    /// <summary>
    /// Starts as an empty string, which SaleItemConsumptionStatuses.IsEvent reports as not an
    /// event.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public Guid? StockMovementId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
}

/// <summary>Tip taken on a sale for a staff member.</summary>
public sealed class SaleTip : EntityBase
{
    public Guid SaleId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? CashSessionId { get; set; }
    public decimal Amount { get; set; }
    public string Method { get; set; } = string.Empty;
    public Guid RecipientUserId { get; set; }
    public Guid CollectedByUserId { get; set; }
    public DateTime ReceivedAtUtc { get; set; }
}

/// <summary>Delivery courier; new couriers default to active.</summary>
public sealed class Courier : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// A courier created in code starts out active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>Exchange rate of a foreign currency to TRY.</summary>
public sealed class CurrencyRate : EntityBase
{
    public string Code { get; set; } = string.Empty;
    public decimal RateToTry { get; set; }
    /// <summary>
    /// Defaults to true, as it does on Courier and AdjustmentReason.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>Delivery address of a customer.</summary>
public sealed class CustomerAddress : EntityBase
{
    public Guid CustomerId { get; set; }
    public string? Label { get; set; }
    public string Address { get; set; } = string.Empty;
    public string? Note { get; set; }
    public bool IsDefault { get; set; }
}

/// <summary>Sale.ServiceType values: TakeAway and Delivery are orders; null or other is dine-in.</summary>
public static class SaleServiceTypes
{
    /// <summary>
    /// IsOrder matches against these two constants, so callers should assign them rather than
    /// retype the text.
    /// </summary>
    public const string TakeAway = "TakeAway";
    public const string Delivery = "Delivery";

    /// <summary>
    /// Null and any other text give false; for example, "Delivery" gives true and "DineIn" gives
    /// false.
    /// </summary>
    public static bool IsOrder(string? serviceType) => serviceType is TakeAway or Delivery;
}

/// <summary>Sale.FulfillmentStatus values of an order; Completed and Cancelled are terminal.</summary>
public static class SaleFulfillmentStatuses
{
    /// <summary>
    /// Unknown texts, differences in case and null all give false.
    /// </summary>
    public static bool IsKnown(string? status) => status is "Preparing" or "Ready" or "OutForDelivery" or "Completed" or "Cancelled";

    /// <summary>
    /// Both terminal values also pass IsKnown, so a terminal status is always a known status.
    /// </summary>
    public static bool IsTerminal(string? status) => status is "Completed" or "Cancelled";
}

/// <summary>Sale.PaymentTiming values of an order: Prepaid or OnHandover.</summary>
public static class SalePaymentTimings
{
    /// <summary>
    /// Only the two exact texts pass; null gives false.
    /// </summary>
    public static bool IsKnown(string? timing) => timing is "Prepaid" or "OnHandover";
}

/// <summary>SaleItem.PrepState values: Sent (also when null) or Held.</summary>
public static class SaleItemPrepStates
{
    public const string Held = "Held";

    /// <summary>
    /// Null, "Sent" or any other text all give false.
    /// </summary>
    public static bool IsHeld(SaleItem item) => item.PrepState == Held;
}

/// <summary>SaleItemConsumption.Status values that are consumption events: Consumed and MissingRecipe.</summary>
public static class SaleItemConsumptionStatuses
{
    /// <summary>
    /// Reversed, Unknown and the empty default all give false; only Consumed and MissingRecipe
    /// count as events.
    /// </summary>
    public static bool IsEvent(string status) => status is "Consumed" or "MissingRecipe";
}
