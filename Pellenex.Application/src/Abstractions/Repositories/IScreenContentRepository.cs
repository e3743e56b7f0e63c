/*
 * Declares storage for the customer-screen content library, its per-target playlists, a single
 * tenant-wide AI settings row, and AI usage records. Writes take an optional acting user id, and
 * update and delete calls take the current UTC time from the caller instead of reading a clock
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>Müşteri ekranı içerik kütüphanesi + playlist satırlarına erişim.</summary>
public interface IScreenContentRepository
{
    // ---- İçerik kütüphanesi
    Task<IReadOnlyList<ScreenContentRow>> ListContentsAsync(CancellationToken ct = default);
    /// <summary>
    /// Nullable result, so callers must handle an id with no matching content row.
    /// </summary>
    Task<ScreenContentRow?> GetContentAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// The count is filtered by the kind string the caller passes in.
    /// </summary>
    Task<int> CountContentsAsync(string kind, CancellationToken ct = default);

    /// <summary>
    /// Row metadata and the raw byte payload go in through one call, and the acting user id may be
    /// null.
    /// </summary>
    Task InsertContentAsync(ScreenContentRow row, byte[] data, Guid? userId, CancellationToken ct = default);

    /// <summary>
    /// Only name and status are passed in, and callers must check the bool result.
    /// </summary>
    Task<bool> UpdateContentAsync(Guid id, string name, string status, Guid? userId, DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Binary data is fetched through its own call, separate from the row listing, and the result
    /// may be null.
    /// </summary>
    Task<ScreenContentData?> GetContentDataAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes the caller's UTC time, and the bool result must be checked by callers.
    /// </summary>
    Task<bool> DeleteContentAsync(Guid id, Guid? userId, DateTime nowUtc, CancellationToken ct = default);

    // ---- Playlist
    Task<IReadOnlyList<ScreenPlaylistRow>> ListPlaylistAsync(string target, CancellationToken ct = default);
    Task<ScreenPlaylistRow?> GetPlaylistItemAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Supplies a sort order for one target's playlist, for use when building a row for
    /// InsertPlaylistItemAsync.
    /// </summary>
    Task<int> NextSortOrderAsync(string target, CancellationToken ct = default);
    Task InsertPlaylistItemAsync(ScreenPlaylistRow row, Guid? userId, CancellationToken ct = default);
    Task<bool> UpdatePlaylistItemAsync(ScreenPlaylistRow row, Guid? userId, CancellationToken ct = default);
    Task<bool> DeletePlaylistItemAsync(Guid id, Guid? userId, DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Takes the whole id list for one target in the intended order in a single call, rather than
    /// moving items one at a time.
    /// </summary>
    Task SetPlaylistOrderAsync(string target, IReadOnlyList<Guid> orderedIds, CancellationToken ct = default);

    // ---- AI ayarı (tenant-global tekil)
    Task<AiSettingsRow> GetAiSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// The settings row is tenant-global and GetAiSettingsAsync returns a non-nullable row, so
    /// writes go through an upsert.
    /// </summary>
    Task UpsertAiSettingsAsync(AiSettingsRow row, Guid? userId, DateTime nowUtc, CancellationToken ct = default);

    // ---- AI kullanım takibi
    Task InsertAiUsageAsync(AiUsageRow row, Guid? userId, CancellationToken ct = default);
    /// <summary>
    /// Totals for the UTC window come back as one tuple of request count, USD cost, and input and
    /// output token sums.
    /// </summary>
    Task<(int requests, decimal costUsd, long inputTokens, long outputTokens)> SumAiUsageAsync(
        DateTime fromUtc, DateTime toUtc, CancellationToken ct = default);
}
