namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// One staff member's tip total for the day, split into cash and card.
/// <c>Count</c> is the number of tips counted for that staff member.
/// </summary>
public sealed record EndOfDayTipRowDto(
    Guid UserId,
    string UserName,
    decimal Cash,
    decimal Card,
    int Count);

/// <summary>
/// Per-day tip totals (cash and card) with a per-user breakdown.
/// </summary>
public sealed record EndOfDayTipsDto(
    decimal Cash,
    decimal Card,
    IReadOnlyList<EndOfDayTipRowDto> ByUser)
{
    /// <summary>
    /// Every read returns the same instance, built once, holding zero cash, zero card and a
    /// zero-length ByUser array, so callers can iterate the rows without a null check. A `with`
    /// expression on it yields a new record and leaves this shared one unchanged. It differs from a
    /// null Tips on EndOfDayReportDto, which is the default when that section is not supplied.
    /// </summary>
    public static EndOfDayTipsDto Empty { get; } = new(0m, 0m, Array.Empty<EndOfDayTipRowDto>());
}

/// <summary>
/// Per-currency foreign cash aggregate. The DTO carries both the raw
/// foreign amount AND the TRY equivalents so the Z report can print either
/// without re-doing math.
/// </summary>
public sealed record ForeignCashDto(
    string Currency,
    decimal Amount,
    decimal AppliedTry,
    decimal TenderedTry);

/// <summary>
/// End-of-day report (Z): the closing-day bundle with the summary totals,
/// tax rows, cashier breakdown, shift list, product line summary,
/// terminals, tips and foreign cash.
/// </summary>
public sealed record EndOfDayReportDto(
    /// <summary>Business day the report covers.</summary>
    DateOnly Date,
    /// <summary>UTC instant at which the reported day starts.</summary>
    DateTime StartUtc,
    /// <summary>UTC instant at which the reported day ends.</summary>
    DateTime EndUtc,
    /// <summary>Time zone id used to derive Start/End.</summary>
    string TimezoneId,
    /// <summary>Headline totals row.</summary>
    EndOfDaySummaryDto Summary,
    /// <summary>Tax breakdown for the day.</summary>
    IReadOnlyList<EndOfDayTaxRowDto> Tax,
    /// <summary>Per-cashier breakdown.</summary>
    IReadOnlyList<EndOfDayCashierRowDto> Cashiers,
    /// <summary>Per-shift breakdown.</summary>
    IReadOnlyList<EndOfDayShiftRowDto> Shifts,
    /// <summary>Per-product line summary.</summary>
    IReadOnlyList<EndOfDayLineDto> Lines,
    /// <summary>Per-terminal lines.</summary>
    IReadOnlyList<EndOfDayTerminalDto> Terminals,
    /// <summary>Per-user tip section. Optional with null default.</summary>
    EndOfDayTipsDto? Tips = null,
    /// <summary>Per-currency foreign cash section. Optional with null default.</summary>
    IReadOnlyList<ForeignCashDto>? ForeignCash = null);
