using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Pellenex.Application.Fiscal.Tsm;

/// <summary>TSM portalının HTTP istemcisi: Basic e-posta:parola, adres kimlik bilgisindeki BaseUrl.</summary>
public sealed class TsmHttpClient(HttpClient http) : ITsmClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Task<TsmResponse<IReadOnlyList<TsmMatch>>> GetMatchesAsync(TsmCredentials credentials, CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<TsmMatch>>(credentials, HttpMethod.Get, "customer/get/query", null, ct);

    public Task<TsmResponse<TsmOrder>> AddOrderAsync(TsmCredentials credentials, TsmNewOrder order, CancellationToken ct = default) =>
        SendAsync<TsmOrder>(credentials, HttpMethod.Post, "order/add", order, ct);

    public Task<TsmResponse<TsmOrder>> GetOrderAsync(TsmCredentials credentials, string orderId, string csn, CancellationToken ct = default) =>
        SendAsync<TsmOrder>(credentials, HttpMethod.Get, $"order/get/{Uri.EscapeDataString(orderId)}" + Query(("csn", csn)), null, ct);

    public Task<TsmResponse<IReadOnlyList<TsmOrder>>> FindOrdersAsync(TsmCredentials credentials, string csn, string matchId, int no, string status, CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<TsmOrder>>(credentials, HttpMethod.Get,
            "order/get/query" + Query(("csn", csn), ("matchId", matchId), ("no", no.ToString()), ("status", status)), null, ct);

    public Task<TsmResponse<bool>> DeleteOrderAsync(TsmCredentials credentials, string orderId, CancellationToken ct = default) =>
        SendAsync<bool>(credentials, HttpMethod.Delete, $"order/{Uri.EscapeDataString(orderId)}", null, ct);

    public Task<TsmResponse<bool>> MarkProcessedAsync(TsmCredentials credentials, string orderId, string csn, CancellationToken ct = default) =>
        SendAsync<bool>(credentials, HttpMethod.Post, $"order/{Uri.EscapeDataString(orderId)}/processed" + Query(("csn", csn)), null, ct);

    /// <summary>Boş değerli parametreler gönderilmez.</summary>
    private static string Query(params (string Key, string? Value)[] pairs)
    {
        var q = string.Join('&', pairs.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value!)));
        return q.Length == 0 ? "" : "?" + q;
    }

    private async Task<TsmResponse<T>> SendAsync<T>(TsmCredentials c, HttpMethod method, string path, object? body, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(method, new Uri(new Uri(c.BaseUrl.TrimEnd('/') + "/"), path));
            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{c.Email}:{c.Password}")));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body is not null) req.Content = JsonContent.Create(body, options: Json);

            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode)
                return new(Outcome(resp.StatusCode), default, status, Message(text) ?? $"HTTP {status}");
            if (typeof(T) == typeof(bool))
                return TsmResponse<T>.Success((T)(object)true, status);
            var value = JsonSerializer.Deserialize<T>(text, Json);
            return value is null ? new(TsmOutcome.Unavailable, default, status, "TSM yanıtı boş.") : TsmResponse<T>.Success(value, status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (JsonException)
        {
            return new(TsmOutcome.Unavailable, default, 0, "TSM yanıtı çözülemedi.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new(TsmOutcome.Unavailable, default, 0, "bağlantı hatası");
        }
    }

    private static TsmOutcome Outcome(HttpStatusCode code) => (int)code switch
    {
        401 => TsmOutcome.AuthFailed,
        403 => TsmOutcome.Forbidden,
        404 => TsmOutcome.NotFound,
        410 => TsmOutcome.Gone,
        429 => TsmOutcome.RateLimited,
        400 or 409 or 422 => TsmOutcome.Rejected,
        _ => TsmOutcome.Unavailable,
    };

    /// <summary>Hata gövdesindeki "message" alanı, yoksa null.</summary>
    private static string? Message(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
