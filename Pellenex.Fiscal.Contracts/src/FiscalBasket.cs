/*
 * Immutable record describing a basket: transaction and basket ids, lines, requested payments and
 * amounts held as whole-number long values.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Fiscal.Contracts;

public sealed record FiscalBasket(
    Guid TransactionId,
    Guid BasketId,
    string DocumentKind,
    IReadOnlyList<FiscalBasketLine> Lines,
    long CartDiscountKurus,
    long TotalKurus,
    IReadOnlyList<FiscalBasketPayment> RequestedPayments,
    string? CustomerTaxNo = null,
    string? Note = null)
{
    /// <summary>
    /// Only kind constant defined here; DocumentKind stays a free string.
    /// </summary>
    public const string KindSale = "Sale";
}
