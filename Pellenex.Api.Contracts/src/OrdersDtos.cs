using System;
using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// API response for `PUT /api/orders/{saleId}/status` — the updated fulfillment state.
/// </summary>
public sealed record UpdateOrderStatusResponse(
    Guid SaleId,
    string FulfillmentStatus,
    string SaleStatus,
    bool AllItemsServed,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Compact list-row shape for the Orders Queue. A flat record for speed.
/// </summary>
public sealed record OrderQueueItemDto(
    Guid SaleId,
    int? OrderNo,
    string ServiceType,
    string FulfillmentStatus,
    string PaymentTiming,
    DateTime? PromisedReadyAtUtc,
    DateTime CreatedAtUtc,
    string? CustomerName,
    string? CustomerPhoneMasked,
    string? DeliveryAddress,
    decimal GrandTotal,
    decimal PaidTotal,
    decimal Remaining,
    string SaleStatus,
    bool AllItemsServed,
    int HeldItemCount,
    /// <summary>Courier the sale is assigned to (delivery/pickup).
    /// Null for table service or an unassigned delivery.</summary>
    Guid? CourierId = null,
    string? CourierName = null,
    /// <summary>Kuryenin yola çıktığı an (UTC); null ⇒ henüz çıkmadıysa.</summary>
    DateTime? DispatchedAtUtc = null,
    /// <summary>Teslim edildi/tahsil edildi anı (UTC); null ⇒ henüz teslim olmadıysa.</summary>
    DateTime? DeliveredAtUtc = null,
    /// <summary>Siparişin açıldığı bölüm/alan (örn. "Paket Servis", "Masa 12",
    /// "Gel-Al"). Null ⇒ eski kayıt veya alan atanmamışsa.</summary>
    string? Source = null);
