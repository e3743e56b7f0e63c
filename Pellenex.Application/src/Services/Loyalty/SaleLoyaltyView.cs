using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Everything the loyalty / discount panel of the cashier sale screen needs to
/// render and to validate a redemption or discount attempt.
/// </summary>
/// <param name="SaleId">The sale.</param>
/// <param name="CustomerId">The sale customer, or <c>null</c> for a walk-in.</param>
/// <param name="Balance">Loyalty points on the customer.</param>
/// <param name="LoyaltyConsent">Whether the customer has opted in to the programme.</param>
/// <param name="ProgramActive">Whether the loyalty programme is enabled.</param>
/// <param name="RedeemTryPerPoint">Lira value of one point.</param>
/// <param name="MinRedeemPoints">Smallest redemption allowed.</param>
/// <param name="MaxRedeemPoints">Largest redemption allowed for this sale.</param>
/// <param name="GrandTotal">Sale grand total.</param>
/// <param name="DiscountTotal">Total discount applied so far.</param>
/// <param name="TaxTotal">Total VAT.</param>
/// <param name="PaidTotal">Amount paid so far.</param>
/// <param name="Discounts">The sale's discounts.</param>
/// <param name="Revision">The sale's revision.</param>
public sealed record SaleLoyaltyView(
    Guid SaleId,
    string Status,
    Guid? CustomerId,
    string? CustomerName,
    int Balance,
    bool LoyaltyConsent,
    bool ProgramActive,
    decimal RedeemTryPerPoint,
    int MinRedeemPoints,
    int MaxRedeemPoints,
    decimal GrandTotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal PaidTotal,
    IReadOnlyList<SaleDiscountView> Discounts,
    long Revision);
