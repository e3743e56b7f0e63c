namespace Pellenex.Api.Contracts.Dto;

// ──────────────────────────────────────────────────────────────────
// Response DTO'ları — KitchenQueue endpoint'lerinden döner.
// TicketItem'a doğrudan entity serialize etmek yerine bu projection
// kullanıyoruz: API versiyon bağımsız + alan adı kararlı + lazy-load
// riski yok (TicketId navigation tam yüklü olmayabilir).
// ──────────────────────────────────────────────────────────────────

public sealed record KitchenServiceQueueItemResponse(
    Guid ItemId,
    Guid TicketId,
    string? TicketNumber,
    string Station,
    Guid SaleId,
    Guid? TableId,
    string? TableCode,
    string? TableName,
    Guid ProductId,
    string? ProductName,
    decimal Quantity,
    string? Note,
    int LineNumber,
    Pellenex.Domain.Kitchen.KitchenItemStatus Status,
    DateTime? ReadyAtUtc,
    Guid? PickedUpBy,
    string? PickedUpByName,
    DateTime? PickedUpAtUtc,
    // KDS sıralama: CourseNo (1=ilk servis, ara sıcak, 2..N=tatlılar)
    int? CourseNo = null,
    string? ServiceType = null,
    // Self-Service siparişler için müşteri başına artan
    // OrderNo. Garson "Sipariş #3 hazır" diye alabilmesi gerek. Dine-In
    // siparişlerde null (masa zaten belirgin).
    int? OrderNo = null);
