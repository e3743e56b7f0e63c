/*
 * Carries one cash session's summary as an immutable positional record: cashier and terminal, open
 * and close times, sales and refund counts, per-tender totals, and expected versus counted cash,
 * plus optional tip, cash movement, collection, gift card and foreign cash figures.
 */
using System;
using System.Collections.Generic;
using Pellenex.Application.Services.Reporting;

namespace Pellenex.Application.Services.Cash;

/// <summary>
/// Only the first eighteen parameters are required. Omitted trailing ones default to zero amounts,
/// AutoClosed false, and null CountedLaterAtUtc and ForeignCash. Record equality compares members,
/// but ForeignCash only by reference.
/// </summary>
public sealed record ShiftSummaryDto(
    Guid SessionId,
    Guid CashierId,
    string CashierName,
    string? TerminalCode,
    DateTime OpenedAtUtc,
    DateTime? ClosedAtUtc,
    decimal OpeningCash,
    int SalesCount,
    int RefundCount,
    decimal TotalRevenue,
    decimal CashAmount,
    decimal CardAmount,
    decimal CreditAmount,
    decimal RefundAmount,
    decimal ExpectedCash,
    decimal? ClosingCashCounted,
    decimal? Variance,
    string? Note,
    decimal OtherAmount = 0m,
    bool AutoClosed = false,
    DateTime? CountedLaterAtUtc = null,
    decimal CashInAmount = 0m,
    decimal CashOutAmount = 0m,
    decimal CustomerCollectionCash = 0m,
    decimal CustomerCollectionCard = 0m,
    decimal CashTipAmount = 0m,
    decimal CardTipAmount = 0m,
    IReadOnlyList<ForeignCashDto>? ForeignCash = null,
    decimal GiftCardLoadCash = 0m,
    decimal GiftCardLoadCard = 0m,
    decimal GiftCardSpent = 0m);
