/*
 * Client for a remote accounting REST API. Each public method packs its fields into a dictionary
 * and hands them to CallAsync, which merges them with the connection credentials and POSTs them in
 * a "Mikro" envelope to the method's path. The password is formatted according to SifreBicimi on
 * each call, using the local clock at that moment. MikroResponseParser parses every reply body.
 * Error HTTP statuses come back as a MikroResponse with IsError set, while network failures and
 * timeouts are thrown as MikroTransportException.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Pellenex.Integrations.Mikro.Api;

/// <summary>Mikro REST bağlantı bilgisi; <see cref="Sifre"/> düz metindir, gönderimde <see cref="SifreBicimi"/> uygulanır.</summary>
public sealed record MikroConnection(string BaseUrl, string ApiKey, string FirmaKodu, int CalismaYili, string KullaniciKodu,
    string Sifre, string SifreBicimi, int TimeoutSeconds)
{
    /// <summary>Anahtar ve şifre metne yazılmaz.</summary>
    public override string ToString() => $"MikroConnection({BaseUrl}, {FirmaKodu}, ***)";
}

/// <summary>Çözülmüş Mikro yanıtı (bkz. <see cref="MikroResponseParser"/>).</summary>
public sealed record MikroResponse(bool IsError, string? ErrorMessage, IReadOnlyList<IReadOnlyDictionary<string, JsonElement>> Rows,
    string? DocumentNo, string? DocumentGuid, string Raw)
{
    /// <summary>
    /// Recomputed from Raw by MikroResponseParser.Excerpt on every read.
    /// </summary>
    public string? RawExcerpt => MikroResponseParser.Excerpt(Raw);
}

/// <summary>Mikro'ya ulaşılamadı ya da yanıt zaman aşımına uğradı; isteğin işlenip işlenmediği bilinmez.</summary>
public sealed class MikroTransportException(string message) : Exception(message);

/// <summary>Mikro'ya gönderilen şifrenin biçimi.</summary>
public static class MikroSifreBicimi
{
    /// <summary>MD5("yyyy-MM-dd şifre"), bugünün yerel tarihiyle.</summary>
    public const string TarihliMd5 = "tarihli_md5";
    /// <summary>
    /// Md5 hashes the password on its own, without the date.
    /// </summary>
    public const string Md5 = "md5";
    /// <summary>
    /// Duz sends the password unchanged.
    /// </summary>
    public const string Duz = "duz";

    /// <summary>
    /// Accepts only the three exact lowercase codes; null and any other text give false.
    /// </summary>
    public static bool Gecerli(string? bicim) => bicim is TarihliMd5 or Md5 or Duz;

    /// <summary>
    /// Any value other than md5 or duz, including unknown text, falls into the dated hash; the date
    /// is formatted with the invariant culture, so the hashed text does not depend on the thread
    /// culture.
    /// </summary>
    public static string Uygula(string bicim, string sifre, DateTime yerelTarih) => bicim switch
    {
        Md5 => Md5Hex(sifre),
        Duz => sifre,
        _ => Md5Hex(yerelTarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + sifre),
    };

    /// <summary>
    /// Produces 32 lowercase hex characters from MD5's 16-byte digest.
    /// </summary>
    private static string Md5Hex(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
}

/// <summary>
/// Mikro API istemcisi: her çağrı <c>POST {BaseUrl}/Api/APIMethods/{yol}</c>, gövde
/// <c>{ "Mikro": { ApiKey, FirmaKodu, CalismaYili, KullaniciKodu, Sifre, ...alanlar } }</c>.
/// Ağ hatası ve zaman aşımı <see cref="MikroTransportException"/>; HTTP yanıtları çözülüp döner.
/// </summary>
public sealed class MikroApiClient(HttpClient http) : IMikroApiClient
{
    /// <summary>
    /// Sends only the credentials, with no extra fields.
    /// </summary>
    public Task<MikroResponse> HealthCheckAsync(MikroConnection c, CancellationToken ct = default) =>
        CallAsync(c, "HealthCheck", new Dictionary<string, object?>(), ct);

    public Task<MikroResponse> SqlReadAsync(MikroConnection c, string sql, CancellationToken ct = default) =>
        CallAsync(c, "SqlVeriOkuV2", new Dictionary<string, object?> { ["SQLSorgu"] = sql }, ct);

    public Task<MikroResponse> SaveInvoiceAsync(MikroConnection c, IReadOnlyList<object> evraklar, CancellationToken ct = default) =>
        CallAsync(c, "FaturaKaydetV2", new Dictionary<string, object?> { ["evraklar"] = evraklar }, ct);

    /// <summary>
    /// The caller's row is copied into a new dictionary, which receives cha_aciklama (replacing any
    /// existing value), so the caller's dictionary is not modified; the row is sent as a
    /// one-element evraklar array.
    /// </summary>
    public Task<MikroResponse> SaveTahsilatAsync(MikroConnection c, IReadOnlyDictionary<string, object?> satir, string aciklama, CancellationToken ct = default) =>
        CallAsync(c, "TahsilatTediyeKaydetV2", new Dictionary<string, object?>
        {
            ["evraklar"] = new object[] { new Dictionary<string, object?>(satir) { ["cha_aciklama"] = aciklama } },
        }, ct);

    /// <summary>
    /// A single account is wrapped in a one-element cari_hesaplar array.
    /// </summary>
    public Task<MikroResponse> SaveCariAsync(MikroConnection c, IReadOnlyDictionary<string, object?> cari, CancellationToken ct = default) =>
        CallAsync(c, "CariKaydetV2", new Dictionary<string, object?> { ["cari_hesaplar"] = new object[] { cari } }, ct);

    public Task<MikroResponse> QueryEMukellefAsync(MikroConnection c, string vknTckn, CancellationToken ct = default) =>
        CallAsync(c, "EFaturaMukellefSorgulaV2", new Dictionary<string, object?> { ["vkn_tckn"] = vknTckn }, ct);

    /// <summary>
    /// A null seri is serialized as JSON null.
    /// </summary>
    public Task<MikroResponse> SendEFaturaAsync(MikroConnection c, string? seri, int sira, int tip, CancellationToken ct = default) =>
        CallAsync(c, "EBelgeGonderV2", new Dictionary<string, object?> { ["evrak_seri"] = seri, ["evrak_sira"] = sira, ["evrak_tip"] = tip }, ct);

    public Task<MikroResponse> QueryEBelgeStatusAsync(MikroConnection c, string reference, bool eArsiv, CancellationToken ct = default) =>
        CallAsync(c, "EBelgeDurumSorgulaV2", new Dictionary<string, object?> { ["uuid"] = reference, ["e_arsiv"] = eArsiv }, ct);

    public Task<MikroResponse> GetFaturaPdfAsync(MikroConnection c, string guid, CancellationToken ct = default) =>
        CallAsync(c, "FaturaPdfV2", new Dictionary<string, object?> { ["evrak_guid"] = guid }, ct);

    public async Task<MikroResponse> CallAsync(MikroConnection c, string path, IReadOnlyDictionary<string, object?> fields, CancellationToken ct = default)
    {
        // Credentials are written first, with CalismaYili turned into an invariant-culture string.
        var mikro = new Dictionary<string, object?>
        {
            ["ApiKey"] = c.ApiKey,
            ["FirmaKodu"] = c.FirmaKodu,
            ["CalismaYili"] = c.CalismaYili.ToString(CultureInfo.InvariantCulture),
            ["KullaniciKodu"] = c.KullaniciKodu,
            ["Sifre"] = MikroSifreBicimi.Uygula(c.SifreBicimi, c.Sifre, DateTime.Now),
        };
        // Fields are merged after the credentials, so a field with the same key overwrites a
        // credential value.
        foreach (var f in fields) mikro[f.Key] = f.Value;

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is clamped to between 1 and 600 seconds; for example, 0 becomes 1 and 900
        // becomes 600.
        cts.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(c.TimeoutSeconds, 1, 600)));
        try
        {
            // TrimEnd stops a trailing slash in BaseUrl from producing a double slash.
            using var req = new HttpRequestMessage(HttpMethod.Post, c.BaseUrl.TrimEnd('/') + "/Api/APIMethods/" + path)
            {
                Content = new StringContent(JsonSerializer.Serialize(new { Mikro = mikro }), Encoding.UTF8, "application/json"),
            };
            using var resp = await http.SendAsync(req, cts.Token).ConfigureAwait(false);
            // The body is parsed whatever the status, so error details from the server stay
            // available.
            var r = MikroResponseParser.Parse(await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false));
            // When the HTTP status fails but the parser found no error, the response is marked as
            // an error with the status code; an error message from the parser is kept as it is.
            return resp.IsSuccessStatusCode || r.IsError ? r : r with { IsError = true, ErrorMessage = $"Mikro HTTP {(int)resp.StatusCode} döndürdü." };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a timeout is converted here; cancellation by the caller passes through
            // unchanged.
            throw new MikroTransportException("Mikro zaman aşımına uğradı (" + c.TimeoutSeconds + " sn).");
        }
        catch (HttpRequestException ex)
        {
            // The underlying HttpRequestException message is carried into the transport exception.
            throw new MikroTransportException("Mikro'ya ulaşılamadı: " + ex.Message);
        }
    }
}
