using Pellenex.Domain.Identity;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Cihaz listesi satırı — Device + PairedByName (Admin ekranı için).
/// </summary>
public sealed record DeviceManagementRow(Device Device, string? PairedByName);

/// <summary>
/// İşlem Takip listesi satırı — DraftTakeover + KullaniciAdi/CihazAdi/MasaAdi (display için eşleştirilmiş).
/// </summary>
public sealed record DraftTakeoverRow(
    DraftTakeover Takeover,
    string? FromUserName,
    string? ToUserName,
    string? DeviceName,
    string TableName);

/// <summary>
/// Takeover history filter. SinceUtc is UTC; the record checks nothing, so Limit may arrive as zero
/// or negative.
/// </summary>
public sealed record DraftTakeoverFilter(
    Guid?     FromUserId,
    Guid?     ToUserId,
    DateTime? SinceUtc,
    int       Limit);
