/*
 * Declares storage for the single digital menu settings row and its logo, together with the status
 * strings that the row moves between.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Dijital menü ayar satırının deposu (tek satır).</summary>
public interface IWebMenuSettingsRepository
{
    /// <summary>Satırı okur (yoksa null).</summary>
    Task<WebMenuSettingsRow?> GetAsync(CancellationToken ct = default);

    /// <summary>İlk ayar satırını oluşturur.</summary>
    Task InsertAsync(WebMenuSettingsRow row, CancellationToken ct = default);

    /// <summary>Ayarları günceller.</summary>
    Task UpdateSettingsAsync(WebMenuSettingsRow row, CancellationToken ct = default);

    /// <summary>Durum geçişi (<see cref="WebMenuStates"/>).</summary>
    Task UpdateStatusAsync(WebMenuSettingsRow row, CancellationToken ct = default);

    /// <summary>
    /// Logo bytes and their content type are written together, and the acting user id is optional.
    /// </summary>
    Task<bool> SetLogoAsync(byte[] data, string contentType, Guid? userId, CancellationToken ct = default);
    /// <summary>
    /// Set and clear both return a bool that callers must check.
    /// </summary>
    Task<bool> ClearLogoAsync(Guid? userId, CancellationToken ct = default);

    /// <summary>Logo (yoksa null).</summary>
    Task<QrMenuLogo?> GetLogoAsync(CancellationToken ct = default);
}

/// <summary>
/// Lowercase status strings that UpdateStatusAsync moves the settings row between, matched by their
/// exact text.
/// </summary>
public static class WebMenuStates
{
    public const string Off = "off";
    public const string Pending = "pending";
    public const string Publishing = "publishing";
    public const string Published = "published";
    public const string Error = "error";
}
