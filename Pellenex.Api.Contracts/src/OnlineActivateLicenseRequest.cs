namespace Pellenex.Api.Contracts.Dto;

/// <summary>Çevrimiçi lisans aktivasyonu isteği — lisans anahtarı.</summary>
public sealed record OnlineActivateLicenseRequest(string Key);
