/*
 * Immutable result linking an order to its sale, total and payment state; CollectionPending
 * defaults to false when omitted.
 */
using System;

namespace Pellenex.Integrations.Platform.Orders;

public sealed record AcceptOrderResult(
    Guid OrderId,
    Guid SaleId,
    int? OrderNo,
    string? SaleNumber,
    decimal SaleTotal,
    bool PriceMismatch,
    string PaymentStatus,
    string? PaymentType,
    bool AlreadyAccepted,
    bool CollectionPending = false);
