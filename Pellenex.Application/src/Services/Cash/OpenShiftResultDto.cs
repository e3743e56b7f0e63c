namespace Pellenex.Application.Services.Cash;

/// <summary>Vardiya acma sonucu: olusan oturumun kimligi + acilis bilgisi.</summary>
public sealed record OpenShiftResultDto(Guid SessionId, DateTime OpenedAtUtc, string? TerminalCode);
