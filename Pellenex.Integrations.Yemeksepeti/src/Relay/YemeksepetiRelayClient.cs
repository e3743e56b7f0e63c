/*
 * Wraps the relay's HTTP API. Each public method builds a path and an optional JSON body and
 * delegates to SendAsync. SendAsync adds the bearer key, enforces a per-call timeout, and turns
 * timeouts, network errors and unparsable JSON into failed RelayResult values instead of
 * exceptions. Only 2xx responses reach the per-call parse delegate; other responses carry their
 * status and a truncated body. Events are read after a sequence cursor and acknowledged up to a
 * sequence.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pellenex.Integrations.Yemeksepeti.Relay;

/// <summary>Bir relay olayı; <paramref name="Seq"/> olayın sıra numarasıdır.</summary>
public sealed record RelayEvent(long Seq, string Type, string? OrderToken, string? RemoteOrderId, DateTime? OccurredAtUtc, string PayloadJson);

/// <summary>
/// LastSeq is the larger of the relay-reported lastSeq and the highest seq actually parsed on the
/// page.
/// </summary>
public sealed record RelayEventPage(IReadOnlyList<RelayEvent> Events, long LastSeq);

public sealed record RelayCommandState(string CommandId, string Status, string? Error, string? CurrentState);

/// <summary>Relay'e konuşan (<see cref="IYemeksepetiRelayClient"/>) gerçek implementasyon; bütün çağrılar zaman
/// aşımlı ve bearer auth'lıdır.</summary>
public sealed class YemeksepetiRelayClient : IYemeksepetiRelayClient
{
    private readonly HttpClient _http;

    public YemeksepetiRelayClient(HttpClient http) => _http = http;

    /// <summary>
    /// Yields an empty string when remoteId is missing or is not a string.
    /// </summary>
    public Task<RelayResult<string>> HealthAsync(RelayConnection c, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Get, "/v1/health", null,
            doc => doc.RootElement.TryGetProperty("remoteId", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString()! : "", ct);

    /// <summary>
    /// after and limit are numbers, so they go into the query string without escaping.
    /// </summary>
    public Task<RelayResult<RelayEventPage>> GetEventsAsync(RelayConnection c, long after, int limit, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Get, $"/v1/events?after={after}&limit={limit}", null, ParseEvents, ct);

    public Task<RelayResult<bool>> AckAsync(RelayConnection c, long upToSeq, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Post, "/v1/events/ack", new JsonObject { ["upToSeq"] = upToSeq },
            _ => true, ct);

    /// <summary>
    /// orderToken is escaped so that reserved characters in it cannot split or alter the path.
    /// </summary>
    public Task<RelayResult<bool>> PostCommandAsync(RelayConnection c, string kind, string orderToken, JsonObject body, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Post, $"/v1/orders/{Uri.EscapeDataString(orderToken)}/{kind}", body, _ => true, ct);

    public Task<RelayResult<bool>> SetAvailabilityAsync(RelayConnection c, string remoteId, bool available, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Put, $"/v1/remoteId/{Uri.EscapeDataString(remoteId)}/availability",
            new JsonObject { ["available"] = available }, _ => true, ct);

    /// <summary>
    /// Missing fields fall back: commandId to the requested id and status to "Pending". error and
    /// currentState stay null.
    /// </summary>
    public Task<RelayResult<RelayCommandState>> GetCommandAsync(RelayConnection c, Guid commandId, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Get, $"/v1/commands/{commandId}", null, doc =>
        {
            var root = doc.RootElement;
            return new RelayCommandState(Str(root, "commandId") ?? commandId.ToString(),
                Str(root, "status") ?? "Pending", Str(root, "error"), Str(root, "currentState"));
        }, ct);

    /// <summary>
    /// Returns null for non-object elements, absent properties and non-string values; a numeric
    /// value is not converted.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Parses one page of events into RelayEvent records.
    /// </summary>
    private static RelayEventPage ParseEvents(JsonDocument doc)
    {
        var list = new List<RelayEvent>();
        var root = doc.RootElement;
        // A missing or non-integer lastSeq starts at 0.
        var lastSeq = root.TryGetProperty("lastSeq", out var ls) && ls.TryGetInt64(out var lsv) ? lsv : 0L;
        if (root.TryGetProperty("events", out var evs) && evs.ValueKind == JsonValueKind.Array)
            foreach (var e in evs.EnumerateArray())
            {
                // Events without an integer seq or a string type are skipped, and they do not
                // advance lastSeq.
                if (!e.TryGetProperty("seq", out var seq) || !seq.TryGetInt64(out var s)) continue;
                var type = Str(e, "type");
                if (type is null) continue;
                DateTime? at = null;
                var atRaw = Str(e, "occurredAtUtc");
                // Parses the timestamp with the invariant culture as UTC. An unparsable value
                // leaves OccurredAtUtc null rather than failing the page.
                if (atRaw is not null && DateTime.TryParse(atRaw, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)) at = d;
                // The payload is kept as raw JSON text; a missing payload becomes "{}".
                var payload = e.TryGetProperty("payload", out var p) ? p.GetRawText() : "{}";
                list.Add(new RelayEvent(s, type, Str(e, "orderToken"), Str(e, "remoteOrderId"), at, payload));
                // For example, a reported lastSeq of 10 with events 11 and 12 yields 12, while a
                // reported 15 with event 12 stays 15.
                if (s > lastSeq) lastSeq = s;
            }
        return new RelayEventPage(list, lastSeq);
    }

    private async Task<RelayResult<T>> SendAsync<T>(
        RelayConnection c, HttpMethod method, string path, JsonObject? body, Func<JsonDocument, T> parse, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(method, c.BaseUrl.TrimEnd('/') + path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.Key);
            if (body is not null)
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            // The linked source keeps the caller's cancellation while adding the timeout. The
            // timeout is clamped to 1–120 seconds, so 0 becomes 1 and 300 becomes 120.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(c.TimeoutSeconds, 1, 120)));
            using var resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            // The body read uses the same token, so a slow body also counts toward the timeout.
            var raw = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // An empty 2xx body is parsed as "{}", so parse delegates see an empty object and fall
            // back to their defaults.
            if (status is >= 200 and < 300)
                using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw))
                    return new RelayResult<T>(true, status, parse(doc), null);
            return new RelayResult<T>(false, status, default, Truncate(raw));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new RelayResult<T>(false, 0, default, "Relay zaman aşımına uğradı.");
        }
        catch (HttpRequestException ex)
        {
            // Only the exception type name is reported, not its message.
            return new RelayResult<T>(false, 0, default, "Relay'e ulaşılamadı: " + ex.GetType().Name);
        }
        catch (JsonException)
        {
            // Invalid JSON in a 2xx body is reported with status 502.
            return new RelayResult<T>(false, 502, default, "Relay yanıtı çözümlenemedi.");
        }
    }

    /// <summary>
    /// Caps error bodies at the first 300 characters.
    /// </summary>
    private static string? Truncate(string s) => s.Length <= 300 ? s : s[..300];
}
