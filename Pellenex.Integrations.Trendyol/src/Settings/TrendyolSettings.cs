/*
 * Holds one branch's Trendyol integration settings, plus a summary record for the UI that carries
 * no key or secret and a save request whose blank key or secret keeps the stored one.
 * HasConnection needs a supplier id and both credentials. ToConnection builds the API connection
 * from these values, with the base address resolved from Environment by the given options.
 */
using System;
using Pellenex.Integrations.Trendyol.Client;

namespace Pellenex.Integrations.Trendyol.Settings;

/// <summary>Bir şubenin Trendyol ayarları (şube başına tek kayıt).</summary>
public sealed class TrendyolSettings
{
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// Stays "prod" when the save request leaves the environment blank; the settings service
    /// lowercases the value and accepts only "prod" or "stage".
    /// </summary>
    public string Environment { get; set; } = "prod";
    public string SupplierId { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ApiSecret { get; set; } = "";
    public string ExecutorEmail { get; set; } = "";
    /// <summary>
    /// The settings service rejects values outside 3 to 240 minutes, inclusive.
    /// </summary>
    public int DefaultPreparationMinutes { get; set; } = 20;

    public bool OwnCourier { get; set; }

    /// <summary>Son başarılı poll’un UnixEpoch-ms’i.</summary>
    public long PollWatermarkMs { get; set; }

    public DateTime? LastPollAtUtc { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// Only checks that the strings are non-empty; the summary record exposes this flag in place of
    /// the key and secret.
    /// </summary>
    public bool HasCredentials => ApiKey.Length > 0 && ApiSecret.Length > 0;
    /// <summary>
    /// Also needs a supplier id, so a row with both credentials but SupplierId "" gives false.
    /// </summary>
    public bool HasConnection => SupplierId.Length > 0 && HasCredentials;

    /// <summary>API çağrıları için bağlantıya çevir (taban adres ortamdan türetilir).</summary>
    public TrendyolConnection ToConnection(TrendyolOptions options) => new(
        options.ResolveBaseUrl(Environment),
        SupplierId,
        ApiKey,
        ApiSecret,
        ExecutorEmail);
}

/// <summary>Arayüze dönen ayar özeti (API şifresi dönmez).</summary>
public sealed record TrendyolSettingsDto(
    bool Enabled,
    string Environment,
    string SupplierId,
    bool HasCredentials,
    string ExecutorEmail,
    int DefaultPreparationMinutes,
    bool OwnCourier,
    DateTime? LastPollAtUtc,
    string? LastError);

/// <summary>Kaydetme isteği — <paramref name="ApiKey"/>/<paramref name="ApiSecret"/> boşsa mevcut olanı korur.</summary>
public sealed record SaveTrendyolSettingsRequest(
    bool Enabled,
    string Environment,
    string? SupplierId,
    string? ApiKey,
    string? ApiSecret,
    string? ExecutorEmail,
    int DefaultPreparationMinutes = 20,
    bool OwnCourier = false);
