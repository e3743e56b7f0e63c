namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// POST /api/seated-customers ve PUT .../persons/{personId}/seat gövdesi.
/// TableIds &gt;= 1: birleşik masalar (önde once girilen FK = TableIds[0] kalır).
/// GuestCount null: masa(lar) kapasitesi kadar konuk.
/// RequestId (opsiyonel): idempotency anahtarı — aynı gövdeli retry tek Guest döndürür.
/// </summary>
public sealed record SeatReservationRequest(
    IReadOnlyList<Guid>? TableIds = null,                  // 1..5
    int? GuestCount = null,                                // 0/null ⇒ kapasite
    Guid? RequestId = null,                                // idempotency
    Guid? WaiterId = null);                                // misafirin ait olduğu garson

/// <summary>
/// Rezervasyondaki bir masa; birleşik tablolarda TableCode "201,202" gibi string olarak gelir.
/// </summary>
public sealed record ReservationTableDto(Guid TableId, string TableCode, int Capacity);

/// <summary>
/// Full reservation view. The raw CustomerPhone and its masked form travel together, and list and
/// ETA views rely on the masked one. Tables can be empty, and TablesCapacity is then 0, marking
/// that case rather than a real seat limit. Status is a plain string holding active, seated or
/// cancelled.
/// </summary>
public sealed record ReservationDto(
    Guid Id,
    int PartySize,
    DateTime StartsAtUtc,
    DateTime EndsAtUtc,
    int DurationMinutes,
    string CustomerName,
    string CustomerPhone,                                   // ham (kart/draft); liste/ETA maskeli döner
    string CustomerPhoneMasked,
    string? Note,
    bool HasNote,
    string Status,                                          // active | seated | cancelled
    Guid? VisitId,
    IReadOnlyList<ReservationTableDto> Tables,              // 0..5, birleşik masalar
    int TablesCapacity,                                     // 0 = proje bozuk/masasız
    string? CapacityWarning,
    bool ConflictAcknowledged,
    Guid? ConflictAcknowledgedBy,
    DateTime? ConflictAcknowledgedAtUtc,
    DateTime? ClosedAtUtc,
    DateTime? PiiErasedAtUtc,
    DateTime CreatedAtUtc,
    long RowVersion);
