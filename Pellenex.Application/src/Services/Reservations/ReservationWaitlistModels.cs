namespace Pellenex.Application.Services.Reservations;

/// <summary>Rezervasyon oluşturma girdisi.</summary>
public sealed record ReservationInput(
    int PartySize,
    DateTime StartsAtUtc,
    int? DurationMinutes,
    string? CustomerName,
    string? CustomerPhone,
    string? Note,
    IReadOnlyList<Guid> TableIds,
    bool AcknowledgeConflict = false);

/// <summary>Bekleme listesi girdisi.</summary>
public sealed record WaitlistInput(
    int PartySize,
    string? CustomerName,
    string? CustomerPhone,
    string? Note,
    int? QuotedWaitMinutes);
