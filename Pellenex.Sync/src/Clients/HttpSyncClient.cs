/*
 * Implements the sync client over one HttpClient, whose base address and headers are set at
 * registration, so the "sync/..." paths are resolved against that base. Push posts envelopes as
 * JSON and turns the reply into a SyncPushResult, telling older unclassified replies apart from
 * classified ones. Pull and snapshot pull fetch plain envelope lists by server version, while the
 * feed pull reads object pages with a cursor. The shared _feedUnsupported flag is set when the
 * server answers the feed request with an array or without an epoch. From then on PullFeedAsync
 * returns null without sending a request, so callers fall back to the plain pull.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Sync.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Sync.Clients;

/// <summary>
/// HTTP istemcisi. Yapılandırma (taban adres, API anahtarı, branch) DI ile verilir;
/// "sync/push|pull" yolları taban adrese göredir.
/// </summary>
internal sealed class HttpSyncClient : ISyncClient
{
    private readonly HttpClient _http;
    private readonly SyncOptions _options;
    private readonly ILogger<HttpSyncClient> _logger;
    /// <summary>
    /// Volatile so that a flag set by one caller is seen by concurrent callers. Nothing resets it,
    /// so the feed stays off for the life of this instance.
    /// </summary>
    private volatile bool _feedUnsupported;

    public HttpSyncClient(HttpClient http, IOptions<SyncOptions> options, ILogger<HttpSyncClient> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    public async Task<bool> IsReachableAsync(CancellationToken ct = default)
    {
        // Without a base URL the "/health" path cannot resolve, so this reports the server as
        // unreachable instead of throwing. The rooted path reaches the host's /health from a base of
        // http://host/api/v1/, the base the "sync/..." routes need.
        if (string.IsNullOrWhiteSpace(_options.ServerBaseUrl))
            return false;
        // Only HttpRequestException is caught here. Cancellation and HttpClient timeouts raise
        // TaskCanceledException, so they still reach the caller.
        try
        {
            using var resp = await _http.GetAsync("/health", ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogDebug(ex, "Sync server unreachable.");
            return false;
        }
    }

    public async Task<SyncPushResult> PushAsync(IReadOnlyList<SyncEnvelope> envelopes, CancellationToken ct = default)
    {
        // An empty batch counts as success without any request.
        if (envelopes.Count == 0)
            return SyncPushResult.Success;

        _logger.LogInformation("Pushing {Count} envelope(s) to sync server.", envelopes.Count);
        using var resp = await _http.PostAsJsonAsync("sync/push", envelopes, ct).ConfigureAwait(false);
        // A non-success status throws instead of producing a result, so the caller sees HTTP
        // failures as exceptions.
        resp.EnsureSuccessStatusCode();

        var body = await resp.Content.ReadFromJsonAsync<PushResponse>(Json, ct).ConfigureAwait(false);
        return ToResult(body);
    }

    /// <summary>
    /// For example, FailedIds [a] with both other lists absent gives an unclassified result holding
    /// {a}. FailedIds [a] with RetryIds [b] gives a classified result with failed {a}, rejected {}
    /// and retry {b}.
    /// </summary>
    internal static SyncPushResult ToResult(PushResponse? body)
    {
        // A JSON null body is treated as if every envelope succeeded.
        if (body is null)
            return SyncPushResult.Success;

        // A missing list is read as empty, and duplicate ids collapse in the set.
        var failed = (body.FailedIds ?? new List<Guid>()).ToHashSet();

        // Eski sunucu: sınıflandırılmamış yanıt, RejectedIds/RetryIds yok.
        if (body.RejectedIds is null && body.RetryIds is null)
            return failed.Count == 0 ? SyncPushResult.Success : new SyncPushResult(failed);

        // Yeni sunucu: sınıflandırılmış yanıt.
        return new SyncPushResult(failed)
        {
            RejectedIds = (body.RejectedIds ?? new List<Guid>()).ToHashSet(),
            RetryIds = (body.RetryIds ?? new List<Guid>()).ToHashSet(),
            Classified = true,
        };
    }

    public async Task<IReadOnlyList<SyncEnvelope>> PullAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default)
    {
        var url = $"sync/pull?since={sinceServerVersion}&batch={batchSize}";
        var envelopes = await _http.GetFromJsonAsync<List<SyncEnvelope>>(url, Json, ct).ConfigureAwait(false);
        // A JSON null body becomes an empty list, so callers never receive null.
        return envelopes ?? new List<SyncEnvelope>();
    }

    public async Task<IReadOnlyList<SyncEnvelope>> PullSnapshotAsync(long sinceServerVersion, int batchSize, CancellationToken ct = default)
    {
        var url = $"sync/pull?since={sinceServerVersion}&batch={batchSize}&window=0";
        var envelopes = await _http.GetFromJsonAsync<List<SyncEnvelope>>(url, Json, ct).ConfigureAwait(false);
        return envelopes ?? new List<SyncEnvelope>();
    }

    // Commit-güvenli akış: sunucu nesne biçiminde bir sayfa döndürmezse (eski sürüm sunucu)
    // akış kapatılıp eski yola dönülüyor.
    public async Task<SyncFeedPage?> PullFeedAsync(SyncFeedCursor? after, int batchSize, CancellationToken ct = default)
    {
        if (_feedUnsupported)
            return null;

        // since stays 0. The position comes from the cursor instead, and the first page sends no
        // cursor parameters.
        var url = $"sync/pull?feed=1&since=0&batch={batchSize}";
        if (after is not null)
            url += $"&afterXact={after.XactId}&afterId={after.Id}";

        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        // Parsed as a raw document so the root's shape can be checked before choosing how to
        // deserialize it.
        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        var page = ParseFeed(doc.RootElement, out var unsupported);
        // A root that is neither an object nor an array returns null without disabling the feed,
        // so the next call tries again.
        return page ?? MarkUnsupported(unsupported);
    }

    private SyncFeedPage? MarkUnsupported(bool unsupported)
    {
        if (unsupported)
        {
            _feedUnsupported = true;
            _logger.LogWarning("Merkez sunucu commit-güvenli akışı desteklemiyor (eski sürüm); eski pull yoluna düşülüyor.");
        }
        return null;
    }

    /// <summary>
    /// Sunucu yanıtı → <c>SyncFeedPage</c>. Sunucu eski sürümse dizi döndürür ya da akış dönemi
    /// (FeedEpoch) vermez: bu durumda <paramref name="unsupported"/> true olur. Aksi halde nesneden sayfa döndürülür.
    /// </summary>
    internal static SyncFeedPage? ParseFeed(JsonElement root, out bool unsupported)
    {
        unsupported = root.ValueKind == JsonValueKind.Array;
        if (root.ValueKind != JsonValueKind.Object)
            return null;

        var resp = JsonSerializer.Deserialize<FeedResponse>(root, Json);
        if (resp is null || string.IsNullOrEmpty(resp.FeedEpoch))
        {
            // Akış dönemi olmadan sayfa güvenilir sayılamaz.
            unsupported = true;
            return null;
        }

        // A cursor is built only when both parts are present. Otherwise the page has no cursor.
        var cursor = resp.NextXactId is { } x && resp.NextId is { } id ? new SyncFeedCursor(x, id) : null;
        return new SyncFeedPage(resp.Envelopes ?? new List<SyncEnvelope>(), cursor, resp.FeedEpoch, resp.HasMore);
    }

    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase. This one instance is
    /// shared by every call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The two optional lists default to null, so a reply without them deserializes with nulls, and
    /// ToResult reads that as an older server.
    /// </summary>
    internal sealed record PushResponse(
        int Received, int Written, int Applied,
        List<Guid> FailedIds,
        List<Guid>? RejectedIds = null,
        List<Guid>? RetryIds = null);

    /// <summary>
    /// The members are nullable so that missing JSON members become null instead of failing; a
    /// missing HasMore reads as false.
    /// </summary>
    internal sealed record FeedResponse(
        List<SyncEnvelope>? Envelopes, long? NextXactId, Guid? NextId, string? FeedEpoch, bool HasMore);
}
