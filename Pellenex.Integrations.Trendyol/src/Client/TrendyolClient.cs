/*
 * Wraps HTTP calls to Trendyol's meal-order supplier endpoints: listing and fetching packages,
 * moving a package through picked, invoiced, shipped and delivered, reporting unsupplied items,
 * and switching a product's status. Each public method builds a path under the connection's
 * supplier id and an optional JSON body, then passes them to SendAsync. SendAsync adds Basic auth
 * and identity headers, sends the request through the injected HttpClient and maps the outcome to
 * a TrendyolResult. HTTP error codes, JSON parse failures and the caught network faults come back
 * as Ok=false with a status code, 0 meaning no response, rather than being thrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pellenex.Integrations.Trendyol.Client;

public sealed record TrendyolResult<T>(bool Ok, int StatusCode, T? Value, string? Error)
{
    /// <summary>
    /// A retry may succeed in these cases: 0 means SendAsync got no HTTP response at all, 408 and
    /// 429 are timeout and throttling, and any status of 500 or above is server-side; a 404 or 409
    /// stays non-transient.
    /// </summary>
    public bool IsTransient => !Ok && (StatusCode == 0 || StatusCode is 408 or 429 || StatusCode >= 500);
}

/// <summary>
/// Each package is kept as the raw JSON text of its object, unparsed; Page and TotalPages let a
/// caller decide whether another page remains.
/// </summary>
public sealed record TrendyolPackagePage(IReadOnlyList<string> Packages, int Page, int TotalPages);

public interface ITrendyolClient
{
    /// <summary>
    /// The statuses are comma-joined into one query parameter, and modifiedSinceMs is placed into
    /// the query unchanged.
    /// </summary>
    Task<TrendyolResult<TrendyolPackagePage>> GetPackagesAsync(
        TrendyolConnection c, IReadOnlyList<string> statuses, long modifiedSinceMs, int page, int size,
        CancellationToken ct = default);

    Task<TrendyolResult<string>> GetPackageAsync(TrendyolConnection c, string packageId, CancellationToken ct = default);
    /// <summary>
    /// For the bool-returning calls, Value carries no information beyond Ok: it is true exactly
    /// when the call succeeded.
    /// </summary>
    Task<TrendyolResult<bool>> PickedAsync(TrendyolConnection c, string packageId, int preparationMinutes, CancellationToken ct = default);
    Task<TrendyolResult<bool>> InvoicedAsync(TrendyolConnection c, string packageId, CancellationToken ct = default);
    Task<TrendyolResult<bool>> ManualShippedAsync(TrendyolConnection c, string packageId, CancellationToken ct = default);
    Task<TrendyolResult<bool>> ManualDeliveredAsync(TrendyolConnection c, string packageId, CancellationToken ct = default);

    Task<TrendyolResult<bool>> UnsuppliedAsync(
        TrendyolConnection c, string packageId, IReadOnlyList<string> itemIds, int reasonId, CancellationToken ct = default);

    Task<TrendyolResult<bool>> SetProductAvailabilityAsync(
        TrendyolConnection c, string remoteId, bool available, CancellationToken ct = default);
}

/// <summary>
/// Trendyol Integration API caller. All state-changing calls carry the agent headers.
/// </summary>
public sealed class TrendyolClient(HttpClient http) : ITrendyolClient
{
    /// <summary>
    /// Sent as the integrator name in the User-Agent of every request and, on state-changing calls,
    /// also in x-agentname.
    /// </summary>
    private const string AgentName = "Raltetra";

    public Task<TrendyolResult<TrendyolPackagePage>> GetPackagesAsync(
        TrendyolConnection c, IReadOnlyList<string> statuses, long modifiedSinceMs, int page, int size,
        CancellationToken ct = default)
    {
        // The joined status list is escaped as a whole, so the commas travel percent-encoded; for
        // example, statuses [A,B] give packageStatuses=A%2CB.
        var path = $"order/meal/suppliers/{Uri.EscapeDataString(c.SupplierId)}/packages" +
                   $"?packageStatuses={Uri.EscapeDataString(string.Join(',', statuses))}" +
                   $"&packageModificationStartDate={modifiedSinceMs}&page={page}&size={size}";

        return SendAsync(c, HttpMethod.Get, path, body: null, stateChanging: false, parse: body =>
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var packages = new List<string>();

            // A missing or non-array content property yields an empty package list rather than an
            // error, and any entry that is not a JSON object is skipped.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("content", out var content)
                && content.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in content.EnumerateArray())
                {
                    if (element.ValueKind == JsonValueKind.Object) packages.Add(element.GetRawText());
                }
            }

            // If the body omits page, the requested page is echoed back; a missing totalPages
            // defaults to 1, so a paging loop ends after this page.
            var returnedPage = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("page", out var p)
                && p.TryGetInt32(out var pg) ? pg : page;
            var totalPages = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("totalPages", out var tp)
                && tp.TryGetInt32(out var tot) ? tot : 1;

            return new TrendyolPackagePage(packages, returnedPage, totalPages);
        }, ct);
    }

    /// <summary>
    /// The raw response body is returned as the value and parsing is left to the caller, so an
    /// empty body on a 2xx response still counts as Ok.
    /// </summary>
    public Task<TrendyolResult<string>> GetPackageAsync(
        TrendyolConnection c, string packageId, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Get, $"order/meal/suppliers/{Uri.EscapeDataString(c.SupplierId)}/packages/{Uri.EscapeDataString(packageId)}",
            body: null, stateChanging: false, parse: body => body, ct);

    /// <summary>
    /// Here the package id travels in the JSON body, not the path, unlike the manual-shipped and
    /// manual-delivered calls below.
    /// </summary>
    public Task<TrendyolResult<bool>> PickedAsync(
        TrendyolConnection c, string packageId, int preparationMinutes, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Put, Pkg(c, "picked"),
            new JsonObject { ["packageId"] = packageId, ["preparationTime"] = preparationMinutes },
            stateChanging: true, parse: _ => true, ct);

    public Task<TrendyolResult<bool>> InvoicedAsync(
        TrendyolConnection c, string packageId, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Put, Pkg(c, "invoiced"),
            new JsonObject { ["packageId"] = packageId }, stateChanging: true, parse: _ => true, ct);

    /// <summary>
    /// The id is part of the path and no body is sent, so this request carries no Content.
    /// </summary>
    public Task<TrendyolResult<bool>> ManualShippedAsync(
        TrendyolConnection c, string packageId, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Put, Pkg(c, $"{Uri.EscapeDataString(packageId)}/manual-shipped"),
            body: null, stateChanging: true, parse: _ => true, ct);

    public Task<TrendyolResult<bool>> ManualDeliveredAsync(
        TrendyolConnection c, string packageId, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Put, Pkg(c, $"{Uri.EscapeDataString(packageId)}/manual-delivered"),
            body: null, stateChanging: true, parse: _ => true, ct);

    /// <summary>
    /// Item ids are copied into the JSON array in the given order; an empty list sends an empty
    /// itemIdList.
    /// </summary>
    public Task<TrendyolResult<bool>> UnsuppliedAsync(
        TrendyolConnection c, string packageId, IReadOnlyList<string> itemIds, int reasonId, CancellationToken ct = default)
    {
        var items = new JsonArray();
        foreach (var id in itemIds) items.Add(id);

        return SendAsync(c, HttpMethod.Put, Pkg(c, "unsupplied"),
            new JsonObject { ["packageId"] = packageId, ["itemIdList"] = items, ["reasonId"] = reasonId },
            stateChanging: true, parse: _ => true, ct);
    }

    /// <summary>
    /// The available flag becomes the status ACTIVE when true and PASSIVE when false.
    /// </summary>
    public Task<TrendyolResult<bool>> SetProductAvailabilityAsync(
        TrendyolConnection c, string remoteId, bool available, CancellationToken ct = default) =>
        SendAsync(c, HttpMethod.Put,
            $"order/meal/suppliers/{Uri.EscapeDataString(c.SupplierId)}/products/{Uri.EscapeDataString(remoteId)}/status",
            new JsonObject { ["status"] = available ? "ACTIVE" : "PASSIVE" },
            stateChanging: true, parse: _ => true, ct);

    /// <summary>
    /// tail is inserted without escaping, so a caller that puts an id into it escapes the id first,
    /// as the manual-shipped and manual-delivered methods do.
    /// </summary>
    private static string Pkg(TrendyolConnection c, string tail) =>
        $"order/meal/suppliers/{Uri.EscapeDataString(c.SupplierId)}/packages/{tail}";

    /// <summary>
    /// parse runs only on a 2xx response; a JsonException it throws becomes Ok=false with that 2xx
    /// status, which IsTransient treats as non-retryable.
    /// </summary>
    private async Task<TrendyolResult<T>> SendAsync<T>(
        TrendyolConnection c, HttpMethod method, string relativePath, JsonObject? body, bool stateChanging,
        Func<string, T> parse, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(method, new Uri(new Uri(c.BaseUrl), relativePath));
            // The credentials are ApiKey:ApiSecret, UTF-8 encoded and then Base64 encoded, rebuilt
            // on every call.
            req.Headers.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{c.ApiKey}:{c.ApiSecret}")));
            // Trendyol expects "<sellerId> - <integratorName>" on every request.
            req.Headers.TryAddWithoutValidation("User-Agent", $"{c.SupplierId} - {AgentName}");
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Only calls flagged as state-changing carry the agent name and the executor email.
            if (stateChanging)
            {
                req.Headers.TryAddWithoutValidation("x-agentname", AgentName);
                req.Headers.TryAddWithoutValidation("x-executor-user", c.ExecutorEmail);
            }

            if (body is not null)
            {
                req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            }

            // The body is read even on failure, but a failed result keeps only the status code and
            // a fixed message, not the body text.
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // For example, a 429 becomes Ok=false with StatusCode 429, which IsTransient reports
            // as retryable.
            if (!resp.IsSuccessStatusCode)
            {
                return new TrendyolResult<T>(false, (int)resp.StatusCode, default, ErrorMessage(resp.StatusCode));
            }

            try
            {
                return new TrendyolResult<T>(true, (int)resp.StatusCode, parse(text), null);
            }
            catch (JsonException)
            {
                return new TrendyolResult<T>(false, (int)resp.StatusCode, default, "Trendyol yanıtı çözülemedi.");
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // TaskCanceledException is both an HttpClient.Timeout (transient) and cancellation;
            // the caller's own cancellation is rethrown by the filter above.
            return new TrendyolResult<T>(false, 0, default, "Trendyol'a ulaşılamadı.");
        }
    }

    /// <summary>
    /// Authentication failures, 404 and 409 each get a specific user-facing message; any other
    /// code, such as 500, falls through to a generic message that includes the number.
    /// </summary>
    private static string ErrorMessage(System.Net.HttpStatusCode code) => code switch
    {
        System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden =>
            "Trendyol kimlik doğrulaması reddedildi (API anahtarı, şifre ya da IP yetkisi).",
        System.Net.HttpStatusCode.NotFound => "Trendyol kaydı bulunamadı (404).",
        System.Net.HttpStatusCode.Conflict => "Trendyol işlemi mevcut durumda kabul etmedi (409).",
        _ => $"Trendyol hata verdi ({(int)code}).",
    };
}
