namespace Pellenex.Application.Services.Sales;

using System;
using System.Collections.Generic;

/// <summary>
/// Satış fişinin istemciye giden sözleşmesi: kalemler, KDV dökümü,
/// toplamlar, ödemeler ve satış indirimleri.
/// </summary>
public sealed record SaleReceipt(
    string Number,
    DateTime DateUtc,
    string CashierName,
    string Currency,
    IReadOnlyList<ReceiptItemLine> Items,
    IReadOnlyList<ReceiptTaxLine> TaxBreakdown,
    decimal SubTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    IReadOnlyList<ReceiptPaymentLine> Payments,
    decimal GrossTotal = 0m,
    decimal DiscountTotal = 0m,
    IReadOnlyList<ReceiptDiscountLine>? SaleDiscounts = null);
