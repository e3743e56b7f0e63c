namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Shift (cash session) summary; members follow ShiftSummaryDto in the same order.
/// </summary>
public sealed record ShiftSummaryResponse(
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
    decimal OtherAmount,
    bool AutoClosed,
    DateTime? CountedLaterAtUtc,
    decimal CashInAmount,
    decimal CashOutAmount,
    decimal CustomerCollectionCash,
    decimal CustomerCollectionCard,
    decimal CashTipAmount,
    decimal CardTipAmount,
    IReadOnlyList<ForeignCashResponse> ForeignCash,
    decimal GiftCardLoadCash,
    decimal GiftCardLoadCard,
    decimal GiftCardSpent);

/// <summary>
/// Foreign cash of one currency: the foreign amount and its TRY equivalents.
/// </summary>
public sealed record ForeignCashResponse(string Currency, decimal Amount, decimal AppliedTry, decimal TenderedTry);
