/*
 * Immutable records carry a purchase invoice's header totals and its numbered line items, which
 * nest in the invoice through the Items list.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Api.Contracts.Dto;

public sealed record PurchaseInvoiceItemResponse(
    Guid Id, Guid ProductId, string ProductNameSnapshot,
    decimal Quantity, decimal UnitCost, decimal TaxRate, decimal LineTotal,
    int LineNumber, decimal Discount = 0);

/// <summary>
/// The trailing parameters have defaults, so a caller that omits them gets zero discount,
/// tax-exclusive pricing and AffectsCost set to true.
/// </summary>
public sealed record PurchaseInvoiceDetailResponse(
    Guid Id, Guid? SupplierId, string? SupplierName,
    string? InvoiceNo, DateOnly InvoiceDate, DateOnly? DueDate, bool IsOnAccount,
    decimal SubTotal, decimal TaxTotal, decimal GrandTotal,
    string? Note, string Currency,
    IReadOnlyList<PurchaseInvoiceItemResponse> Items,
    decimal DiscountTotal = 0,
    bool TaxInclusive = false,
    bool AffectsCost = true);
