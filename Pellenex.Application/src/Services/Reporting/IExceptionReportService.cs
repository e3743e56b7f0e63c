namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Rapor 7 Durum Özeti (KPI) — sayaçlar ve tutarlar.
/// </summary>
public sealed record ExceptionSummary(
    int VoidBeforePrepCount,
    int VoidAfterPrepCount,
    decimal VoidAmount,
    int CompCount,
    decimal CompAmount,
    int SaleWasteCount,
    int ManagerApprovedCount,
    int ReprintCount,
    int SlowPreparationCount,
    int LateOrderCount,
    int LongOpenTableCount,
    int PriceOverrideCount,
    int DrawerOpenCount = 0);

/// <summary>
/// Rapor 7: kasa açma kaydı (sebep, not, kullanıcı ve terminal).
/// </summary>
public sealed record DrawerOpenExceptionItem(
    Guid Id,
    DateTime OpenedAtUtc,
    string Reason,
    string Note,
    Guid UserId,
    string UserName,
    string TerminalName);
