namespace Pellenex.Api.Contracts.Dto;

/// <summary>Bir indirim/kampanya satırı (GET sonucu).</summary>
public sealed record CampaignDto(
    Guid Id,
    string Name,
    string Kind,
    decimal Value,
    string Scope,
    Guid? ProductId,
    Guid? CategoryId,
    DateTime? ValidFromUtc,
    DateTime? ValidToUtc,
    int? DaysOfWeek,
    int? StartMinute,
    int? EndMinute,
    bool IsActive,
    Guid? BranchId,
    /// <summary>Şu an tüm aktif koşullar sağlanıyor mu.</summary>
    bool EligibleNow,
    /// <summary>Neden uygun değil; uygunsa null.</summary>
    string? IneligibleReason);

/// <summary>Kampanya oluşturma / güncelleme ortak istek şekli.</summary>
public sealed record SaveCampaignRequest(
    string Name,
    string Kind,
    decimal Value,
    string Scope = "All",
    Guid? ProductId = null,
    Guid? CategoryId = null,
    DateTime? ValidFromUtc = null,
    DateTime? ValidToUtc = null,
    int? DaysOfWeek = null,
    int? StartMinute = null,
    int? EndMinute = null,
    bool IsActive = true,
    Guid? BranchId = null);
