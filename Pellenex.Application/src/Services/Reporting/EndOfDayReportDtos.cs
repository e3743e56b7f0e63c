using System;

namespace Pellenex.Application.Services.Reporting;

/// <summary>One (cashier, terminal) row of the end-of-day report, with its place
/// amounts (both payment methods, refunds totalled, net column). Cash- and card-only
/// refund totals feed per-column payment cards.</summary>
public sealed record EndOfDayCashierRowDto(
    string CashierName, int ReceiptCount, decimal Cash, decimal Card, decimal Other,
    decimal Refunds, decimal Total, decimal CashRefunds = 0m, decimal CardRefunds = 0m);

/// <summary>One shift of the end-of-day shift section. An open shift has no end,
/// count, or variance until its till is counted.</summary>
public sealed record EndOfDayShiftRowDto(
    Guid Id, string TerminalName, string CashierName,
    DateTime OpenedAtUtc, DateTime? ClosedAtUtc,
    decimal? ExpectedCash, decimal? CountedCash, decimal? Variance, bool AwaitingCount);

/// <summary>One sale, deposit collection or refund line of the end-of-day date list.
/// Refunds carry the original receipt number and the reason; a deposit collection
/// carries IsCollection.</summary>
public sealed record EndOfDayLineDto(
    DateTime AtUtc, string Number, string CashierName, string Place,
    string Payment, decimal Amount, bool IsRefund,
    string? OriginalNumber, string? Reason, Guid? SaleId = null, bool IsCollection = false);

/// <summary>An active terminal, for the end-of-day report's terminal selector.</summary>
public sealed record EndOfDayTerminalDto(Guid Id, string Name);
