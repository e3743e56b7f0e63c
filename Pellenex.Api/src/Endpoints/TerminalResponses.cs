namespace Pellenex.Api.Endpoints;

/// <summary>
/// Terminal kimliği ve adını taşıyan cevap.
/// </summary>
public sealed record TerminalNameResponse(Guid TerminalId, string Name);

/// <summary>
/// <c>POST /api/terminal/claim</c> isteği — cihaz DeviceId ile API'ye "hangi tenant'a aidim?" diye sorar.
/// </summary>
public sealed record ClaimTerminalRequest(string DeviceId, string DeviceName);

/// <summary>
/// <c>POST /api/terminal/claim</c> cevabı — cihaza atanan TerminalId ve terminal adı.
/// </summary>
public sealed record ClaimTerminalResponse(Guid TerminalId, string Name);

/// <summary>
/// Terminalin mevcut açık kasa session'ı — kasiyer adı ve açılış zamanı.
/// </summary>
public sealed record ClaimableOpenSessionResponse(string CashierName, DateTime OpenedAtUtc);

/// <summary>
/// <c>GET /api/terminal/claimable</c> kaydı — terminalin kimliği, adı, kodu,
/// açık kasa bilgisi ve son etkinlik zamanı. OpenCashSession açık kasa yoksa null'dır.
/// </summary>
public sealed record ClaimableTerminalResponse(
    Guid Id,
    string Name,
    string Code,
    ClaimableOpenSessionResponse? OpenCashSession,
    DateTime? LastActivityAtUtc);
