namespace Pellenex.Application.Services.Reporting;

/// <summary>Tek vardiya kişisel rapor satırı (Vardiya Raporları Listesi).</summary>
public sealed record ShiftListItemDto(
    Guid Id,
    Guid CashierId,
    string CashierName,
    Guid TerminalId,
    string TerminalCode,
    DateTime OpenedAtUtc,
    DateTime? ClosedAtUtc,
    bool IsOpen,
    int SalesCount,
    decimal GrossSales,
    decimal CashAmount,
    decimal CardAmount,
    decimal CreditAmount,
    decimal OtherAmount,
    decimal RefundAmount,
    decimal OpeningCash,
    decimal ExpectedCash,
    decimal? ClosingCashCounted,
    decimal? Variance,
    bool AutoClosed = false,
    DateTime? CountedLaterAtUtc = null);

/// <summary>Vardiya raporları listesi: tarih aralığındaki vardiya satırları.</summary>
public sealed record ShiftListReportDto(
    DateOnly FromDate,
    DateOnly ToDate,
    string TimezoneId,
    int BusinessDayStartMinutes,
    IReadOnlyList<ShiftListItemDto> Shifts);
