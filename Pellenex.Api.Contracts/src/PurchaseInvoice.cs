/*
 * Immutable positional records for creating purchase invoices and for returning invoice ids,
 * supplier payment ids and invoice list rows.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// A single invoice line; a caller that omits Discount gets 0.
/// </summary>
public sealed record PurchaseInvoiceLineRequest(
    Guid ProductId,
    decimal Quantity,
    decimal UnitCost,
    decimal TaxRate,
    decimal Discount = 0m);

/// <summary>
/// If a caller omits the trailing arguments, TaxInclusive is false, AffectsCost is true and
/// RequestId is null.
/// </summary>
public sealed record CreatePurchaseInvoiceRequest(
    Guid? SupplierId,
    string? InvoiceNo,
    DateOnly InvoiceDate,
    DateOnly? DueDate,
    bool IsOnAccount,
    string? Note,
    IReadOnlyList<PurchaseInvoiceLineRequest> Lines,
    bool TaxInclusive = false,
    bool AffectsCost = true,
    Guid? RequestId = null);

public sealed record PurchaseInvoiceCreatedResponse(Guid Id);

public sealed record SupplierPaymentCreatedResponse(Guid Id);

/// <summary>Liste satırı — fatura + tedarikçi adı.</summary>
public sealed record PurchaseInvoiceListResponse(
    Guid Id,
    Guid? SupplierId,
    string? SupplierName,
    string? InvoiceNo,
    DateOnly InvoiceDate,
    DateOnly? DueDate,
    bool IsOnAccount,
    decimal SubTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    string Currency);
