using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Cash;

/// <summary>
/// Details for a single segment in the session breakdown.
/// </summary>
public sealed record SplitSegmentDto(
    int Index,
    DateTime StartUtc,
    DateTime? EndUtc,
    int SaleCount,
    decimal CashTotal,
    decimal CardTotal,
    decimal OtherTotal,
    decimal CashMovementsNet,
    decimal OpeningCash,
    decimal ExpectedCash,
    decimal? ClosingCashCounted,
    bool CountAssumed = false
);

/// <summary>
/// The preview result for a register session.
/// </summary>
public sealed record SplitPreviewDto(
    Guid SessionId,
    string AutoSource,
    IReadOnlyList<DateTime> Cuts,
    IReadOnlyList<SplitSegmentDto> Segments
);
