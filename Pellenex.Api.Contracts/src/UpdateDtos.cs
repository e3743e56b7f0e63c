using System.Collections.Generic;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>Mevcut kullanılabilir sürüm — `null` ise kullanılabilir güncelleme yok.</summary>
public sealed record UpdateAvailableDto(
    string Version,
    IReadOnlyList<string> Notes,
    string Date,
    long Size);

/// <summary>İndirilmiş ve kuruluma hazır güncelleme — `null` ise bekleyen yok.</summary>
public sealed record UpdatePendingDto(
    string Source,
    string When,
    string Version);

/// <summary>Güncelleme durumu yanıtı — sürüm denetleme ve güncelleme durumunun özeti.</summary>
public sealed record UpdateStatusResponse(
    string CurrentVersion,
    UpdateAvailableDto? Available,
    string State,
    int? Progress,
    System.DateTime? LastCheckedAt,
    string? LastError,
    UpdatePendingDto? Pending,
    string? Deferred);

/// <summary>Güncelleme kurma isteği gövdesi — kurulum zamanlaması.</summary>
public sealed record InstallUpdateRequest(string When);
