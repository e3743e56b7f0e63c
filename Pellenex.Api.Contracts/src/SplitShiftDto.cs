namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// RequestId defaults to null, so callers may omit it.
/// </summary>
public sealed record SplitShiftRequest(
    IReadOnlyList<DateTime> Cuts,
    Guid? RequestId = null);

public sealed record SplitShiftResponse(IReadOnlyList<Guid> SessionIds);

/// <summary>
/// EndUtc and ClosingCashCounted may be null; CountAssumed is false unless set.
/// </summary>
public sealed record SplitSegmentResponse(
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
    bool CountAssumed = false);

/// <summary>
/// Read-only preview of the sub-shifts a session would be split into at the
/// given cuts, with per-segment sale and cash totals.
/// </summary>
public sealed record SplitPreviewResponse(
    Guid SessionId,
    string AutoSource,
    IReadOnlyList<DateTime> Cuts,
    IReadOnlyList<SplitSegmentResponse> Segments);
