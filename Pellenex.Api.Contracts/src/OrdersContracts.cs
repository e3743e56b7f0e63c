namespace Pellenex.Api.Contracts.Dto;

// ---------- /api/orders/v2 — Create (sipariş optimistic grant) ----------
// Caller supplies the client-generated RequestId
// (optimistic-grant idempotency key).
public sealed record CreateOrderRequest(
    System.Guid? RequestId,
    string ServiceType,
    string PaymentTiming,
    IReadOnlyList<CartLineRequest> Lines,
    DateTime? PromisedReadyAtUtc = null,
    Guid? CustomerId = null,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? DeliveryAddress = null,
    string? DeliveryNote = null,
    // Tutulan sipariş: ödeme/fiş ertelenir.
    bool Hold = false,
    // Mutfak istasyonu: "main" veya "section".
    // Belirtilmezse "main".
    string Station = "main",
    // Optional freeform order annotation (e.g. a delivery instruction).
    string? Note = null,
    // Client's cached menu version.
    string? MenuHash = null);

/// <summary>
/// Reply to a CreateOrderRequest. SaleId, OrderNo, Number, GrandTotal and KitchenTicketId are
/// non-nullable, so every reply must carry a value for each. ServiceType, FulfillmentStatus and
/// PaymentTiming travel as plain strings rather than enums. The single KitchenTicketId sits beside
/// the KitchenTickets list, so both shapes have to be filled on every reply.
/// </summary>
public sealed record CreateOrderResponse(
    System.Guid SaleId,
    int OrderNo,
    string Number,
    // ServiceType her zaman dolu kalır (geri uyumluluk); FulfillmentStatus + PaymentTiming yeni.
    string ServiceType,
    string FulfillmentStatus,
    string PaymentTiming,
    decimal GrandTotal,
    // Eski tek-ticket alanı; yeni KitchenTickets listesi multi-ticket.
    // v1 client'lar eski alanı okur.
    System.Guid KitchenTicketId,
    IReadOnlyList<KitchenTicketSummaryResponse> KitchenTickets,
    // true ⇒ tutulan sipariş (ödeme/fiş ertelendi).
    bool Held);

// POST /api/orders/v2/{id}/status body. The kitchen (KDS / Order
// Board / ops) updates an order's fulfillment status; `Reason` is the refusal or
// void reason.
public sealed record UpdateOrderStatusRequest(
    System.Guid? RequestId,
    string Status,
    string? Reason = null,
    // Reason taxonomy; legacy callers send null.
    string? ReasonCode = null,
    string? ReasonText = null,
    string? ApprovalToken = null,
    // StockDisposition: "Returnable" | "Returned" | "Wasted" | "WriteOff".
    string? StockDisposition = null,
    // Assign/reassign a delivery courier together with the status change.
    System.Guid? CourierId = null);
