using System;
using System.Collections.Generic;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Collections, Tips and ForeignCash default to null rather than empty lists, so readers must treat
/// null as empty; omitted amounts default to zero.
/// </summary>
public sealed record EndOfDayData(
    IReadOnlyList<EndOfDaySaleRow> Sales,
    IReadOnlyList<EndOfDayRefundRow> Refunds,
    IReadOnlyList<EndOfDayTaxRow> Tax,
    IReadOnlyList<EndOfDayShiftRow> Shifts,
    IReadOnlyList<EndOfDayTerminalRow> Terminals,
    decimal OpeningCash = 0m,
    decimal CashIn = 0m,
    decimal CashOut = 0m,
    decimal CustomerCollectionCash = 0m,
    decimal CustomerCollectionCard = 0m,
    // Payments received on held receivables (due bills / household
    // accounts) during the day, per resolution method.
    IReadOnlyList<EndOfDayCollectionRow>? Collections = null,
    // Per-waiter tip totals in TRY (rounded like Sale.TotalAmount).
    IReadOnlyList<EndOfDayTipRow>? Tips = null,
    // Foreign-currency cash the day took at the till (TRY equivalent),
    // per currency — outside the TRY envelope, reported separately.
    IReadOnlyList<ForeignCashRow>? ForeignCash = null,
    // Prepaid gift-card loads: cash in / non-cash proceeds (these DID
    // sell a product) and the card balance spent at the till — no value
    // was delivered, so spent stays out of Prepaid Honored.
    decimal GiftCardLoadCash = 0m,
    decimal GiftCardLoadCard = 0m,
    decimal GiftCardSpent = 0m);

/// <summary>
/// One row per waiter, with tips split by tender into Cash and Card; Count is a separate counter.
/// UserName defaults to empty, never null.
/// </summary>
public sealed class EndOfDayTipRow
{
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public decimal Cash { get; set; }
    public decimal Card { get; set; }
    public int Count { get; set; }
}
