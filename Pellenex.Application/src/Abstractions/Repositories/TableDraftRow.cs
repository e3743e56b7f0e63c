namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Canlı durafta taslak sipariş satırları (sunucu restart'ı, ekran değişimi veya cihazlar arası paylaşım
/// için). Tek taslak per masa; kullanıcı veya cihaz hangisi olursa olsun aynı satırı günceller. Concurrency
/// token: <see cref="Version"/> — her upsert'te 1 artar; istemci gönderirken son version'ı bilir, sunucu
/// farklıysa 409 döner (başkası taslağı sonra gönderdi).
/// </summary>
public sealed record TableDraftRow(
    Guid TableId,
    string LinesJson,
    int LineCount,
    decimal EstimatedTotal,
    int Version,
    DateTime UpdatedAtUtc,
    string? UpdatedByName);
