using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Pellenex.Application.Abstractions;
using Pellenex.Infrastructure.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Infrastructure.Licensing;

/// <summary>
/// <para>Kurulum (kimlik + lisans) bildirimini Raltetra lisans sunucusuna arkada gönderir.</para>
///
/// <para><b>Amaç (F3a):</b> müşteri sayısı/hangi paket/kaç terminal/kurulu kullanıcı — ölçüm &amp;
/// destek. <b>Yetki değil</b>: bu bildirim lisansı değiştirmez. İnternet olmadan hata yutulur —
/// uygulama asla bloklanmaz. Uzak yükseltme isteği (F3b) bildirimin yanıtından okunur.</para>
///
/// <para><b>Gizlilik — şema sabit:</b> tam kart numarası/CVV/PIN <b>yok</b>; işletme
/// bilgisi yalnız müşteri içindir. Gövde yalnız
/// şu anahtarlardan oluşur: product, installId, version, package, os, terminalCount,
/// fiscalEnabled, business.title/taxNo/taxOffice/phone/address, license.status/licenseId/
/// modules/expiresAt ve varsa update. <c>fiscalPayment</c> F3d'dir — burada YOK.</para>
///
/// <para><b>installId:</b> makine parmak izi HASHLENİR; ham izi asla göndermeyiz (IL §F3a
/// §13.3). Talep deposundaki (<see cref="ILicenseRequestStore"/>) <see cref="LicenseRequestService.MachineId"/>
/// ile aynı kimlik kullanılır. Henüz talep yoksa bu kimlikle TALEP OLUŞMAZ —
/// bildirim yalnız kimliği saklar.</para>
/// </summary>
public sealed class InstallationReporter : BackgroundService
{
    // Sunucu PRODUCTS listesindeki ürün adı (bilinmeyen ürün 400 olur).
    private const string Product = "pellenex";

    private const long MaxResponseBytes = 16384;

    private readonly HttpClient _http;
    private readonly IOptions<InstallationReportOptions> _reportOptions;
    private readonly IOptions<LicenseOnlineOptions> _serverOptions;
    private readonly ILicenseService _license;
    private readonly ILicenseRequestStore _store;
    private readonly IInstallationFactsProvider _facts;
    private readonly ILogger<InstallationReporter> _logger;
    private readonly IUpdateRemoteSink? _update;

    // Konteyner IUpdateRemoteSink'i SAĞLAMIYORSA null (geriye dönük: gövdede <c>update</c>
    // anahtarı yok) — uzak yükseltme isteği de işlenmez (<c>_update!</c> yalnız null değilken
    // çağrılan HandleUpdateRequestAsync'te kullanılır).
    public InstallationReporter(
        HttpClient http,
        IOptions<InstallationReportOptions> reportOptions,
        IOptions<LicenseOnlineOptions> serverOptions,
        ILicenseService license,
        ILicenseRequestStore store,
        IInstallationFactsProvider facts,
        ILogger<InstallationReporter> logger,
        IUpdateRemoteSink? update = null)
    {
        _update = update;
        _http = http;
        _reportOptions = reportOptions;
        _serverOptions = serverOptions;
        _license = license;
        _store = store;
        _facts = facts;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var o = _reportOptions.Value;
        if (o.Enabled is false)
        {
            return;
        }

        try
        {
            // Negative delays are clamped to zero because Task.Delay rejects them.
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, o.InitialDelaySeconds)), stoppingToken)
                .ConfigureAwait(false);
            // Values below 1 become one hour, so this loop never posts more often than hourly.
            var interval = TimeSpan.FromHours(Math.Max(1, o.IntervalHours));
            while (!stoppingToken.IsCancellationRequested)
            {
                // SendOnceAsync catches every exception and returns false, so a failed report does
                // not end the loop. Shutdown ends it through the cancelled delay.
                await SendOnceAsync(stoppingToken).ConfigureAwait(false);
                await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Reached only by unexpected exceptions, since SendOnceAsync swallows its own;
            // ExecuteAsync then returns and no further reports are sent.
            _logger.LogDebug("Kurulum bildirimi döngüsü durdu ({Type}).", ex.GetType().Name);
        }
    }

    /// <summary>Tek bildirim gönderir (test edilebilir). Her hata yutulur; true yalnız sunucu 2xx dönerse.</summary>
    public async Task<bool> SendOnceAsync(CancellationToken ct)
    {
        try
        {
            // Checked again because this method is public and can run outside ExecuteAsync.
            if (_reportOptions.Value.Enabled is false)
            {
                return false;
            }

            // AllowInsecureServer is not consulted here, so a plain http or unparsable ServerUrl
            // always skips the report.
            if (Uri.TryCreate(_serverOptions.Value.ServerUrl, UriKind.Absolute, out var baseUri) is false
                || baseUri.Scheme != Uri.UriSchemeHttps)
            {
                _logger.LogDebug("Kurulum bildirimi atlandı: Licensing:ServerUrl https değil.");
                return false;
            }

            var installId = ResolveInstallId();
            if (installId is null)
            {
                return false; // kimlik üretilemedi / depo yok → bildirmez
            }

            // Kurulum olguları (terminal sayısı, mali durum, işletme) — tek yerel okuma;
            // okunamazsa bilinmeyen olgularla devam edilir.
            InstallationFacts facts;
            try
            {
                facts = await _facts.GetAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug("Kurulum olguları okunamadı ({Type}).", ex.GetType().Name);
                // Unknown facts keep the report going. Caller cancellation is not caught here and
                // reaches the outer handler.
                facts = new InstallationFacts(0, false, null); // bilinmeyen: terminal yok, mali kapalı, işletme yok
            }

            // Report() is asked only when a sink exists; with none the body carries no update key.
            var body = BuildBody(installId, _license, facts, _update?.Report());
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A timeout from this 15 s limit is not caller cancellation, so it lands in the
            // general catch and returns false.
            cts.CancelAfter(TimeSpan.FromSeconds(15));

            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "/api/lisans/kurulum"))
            {
                Content = JsonContent.Create(body),
            };
            // ResponseHeadersRead leaves the body unbuffered. It is read only in
            // HandleUpdateRequestAsync under its size cap, and is otherwise discarded with the
            // response.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            _logger.LogInformation("Kurulum bildirimi gönderildi (HTTP {Status}).", (int)resp.StatusCode);

            // F3b: uzak yükseltme isteği bildirimin YANIT gövdesindeki <c>update</c> bloğundan
            // gelir; 2xx değilse yok sayılır.
            if (resp.IsSuccessStatusCode && _update is not null)
            {
                // Gets the caller's token, not the 15 s one; reading the body sets its own 15 s
                // limit.
                await HandleUpdateRequestAsync(resp, ct).ConfigureAwait(false);
            }

            // A 2xx counts as success even when the update block was absent or could not be
            // handled.
            return resp.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return false; // kapanış — bekleyen yanıt yok
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Kurulum bildirimi gönderilemedi ({Type}).", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Yanıttaki (<see cref="MaxResponseBytes"/> ile sınırlı) GEÇERLİ <c>update.{version,when,id}</c>
    /// bloğunu <see cref="IUpdateRemoteSink"/>'e geçirir. Sunucu çoğu zaman
    /// <c>{"update":null}</c> döner (talep yok); eksik ya da geçersiz alanlar sessizce yok sayılır.
    /// Hatalar yutulur; yalnız çağıranın iptali yeniden fırlatılır.</summary>
    private async Task HandleUpdateRequestAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            // Boyut tavanı — büyük gövde okunmadan bırakılır.
            var declared = resp.Content.Headers.ContentLength;
            // Only a declared length is checked here. Without Content-Length (null) the read loop
            // below enforces the same cap.
            if (declared is > MaxResponseBytes)
            {
                return;
            }

            using var sink = CancellationTokenSource.CreateLinkedTokenSource(ct);
            sink.CancelAfter(TimeSpan.FromSeconds(15));
            await using var stream = await resp.Content.ReadAsStreamAsync(sink.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            // 4096-byte reads, so a body at the cap takes four full reads.
            var chunk = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(chunk, sink.Token).ConfigureAwait(false)) > 0)
            {
                // Stops before the buffer would pass 16384 bytes. A body of exactly 16384 is kept,
                // while one byte more drops the whole body and nothing is passed on.
                if (buffer.Length + read > MaxResponseBytes)
                {
                    return; // boyut tavanı
                }

                buffer.Write(chunk, 0, read);
            }

            var json = System.Text.Encoding.UTF8.GetString(buffer.ToArray());

            // Yanıt gövdesindeki serbest metin loga yazılmaz; yalnız geçerli alanlar kullanılır.
            if (JsonNode.Parse(json) is not JsonObject root
                || root["update"] is not JsonObject u
                || (u["version"] as JsonValue)?.TryGetValue<string>(out var version) is not true
                || (u["when"] as JsonValue)?.TryGetValue<string>(out var when) is not true
                || (u["id"] as JsonValue)?.TryGetValue<string>(out var id) is not true)
            {
                // Also reached when version, when or id is not a JSON string, for example a
                // numeric version.
                return; // talep yok ("update": null) ya da geçersiz alanlar → sessizce geç
            }

            await _update!.RequestRemoteAsync(version, when, id, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation escapes. The 15 s read timeout is swallowed like any
            // other failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Uzak güncelleme isteği işlenemedi ({Type}).", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Kurulum kimliği. Talep VARSA onun kimliği; yoksa bir
    /// kimlik ÜRETİLİR ve saklanır — talep oluşturmaz, sadece sonraki talebin kimliği olur.
    /// Parmak izi yoksa / depo hatası → null (bildirim atlanır).
    /// </summary>
    private string? ResolveInstallId()
    {
        // Without a fingerprint no id can be derived, so nothing is stored and the report is
        // skipped.
        var fingerprint = _license.MachineCode;
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            return null;
        }

        StoredLicenseRequest? existing = null;
        try
        {
            existing = _store.Load();
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Talep deposu okunamadı ({Type}).", ex.GetType().Name);
        }

        if (existing is not null)
        {
            // Reusing the stored request's MachineId keeps the reported installId equal to the id
            // of a later licence request.
            return existing.MachineId;
        }

        var secret = LicenseRequestService.NewSecret();
        // Only this derived id goes into the body; MachineCode itself is never sent.
        var machineId = LicenseRequestService.MachineId(fingerprint, secret);
        try
        {
            // Stored with state None and no request so the next call finds it at Load and reports
            // the same id.
            _store.Save(new StoredLicenseRequest(secret, machineId, null, LicenseRequestState.None));
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Kurulum kimliği saklanamadı ({Type}).", ex.GetType().Name);
            // An id that cannot be stored would not be reused next cycle, so the report is skipped
            // instead.
            return null;
        }

        return machineId;
    }

    private static string? Clip(string? s, int max)
    {
        // Trim runs first, so whitespace-only input becomes null. Clip("  abc  ", 2) gives "ab".
        s = s?.Trim();
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// Bildirimin tam JSON gövdesi — TEK kaynak (hem ağ gönderimi hem testler).
    /// Tüm metinler kırpılarak sunucu sınırları içinde tutulur. Zorunlu: <c>product</c>,
    /// <c>installId</c>, <c>license.status</c>. Boş işletme bilgisi <c>null</c> gönderilir.
    /// <paramref name="update"/> null ise <c>update</c> anahtarı HİÇ eklenmez; değilse
    /// <c>update.{state,lastError,lastAttemptAt(ISO UTC),requestId}</c> eklenir.
    /// <c>license.licenseId</c> hep null. fiscalPayment burada YOK.</summary>
    public static JsonObject BuildBody(
        string installId,
        ILicenseService license,
        InstallationFacts facts,
        UpdateReportState? update = null)
    {
        JsonObject? business = null;
        if (facts.Business is { } biz)
        {
            business = new JsonObject();
            void Put(string name, string? value, int max)
            {
                var clipped = Clip(value, max);
                if (clipped is not null)
                {
                    business[name] = clipped;
                }
            }

            Put("title", biz.Title, 200);
            Put("taxNo", biz.TaxNo, 20);
            Put("taxOffice", biz.TaxOffice, 100);
            Put("phone", biz.Phone, 40);
            Put("address", biz.Address, 300);
            // When all five fields are empty after trimming, business is sent as JSON null rather
            // than {}.
            if (business.Count == 0)
            {
                business = null;
            }
        }

        var modules = new JsonArray();
        // Ordinal sort keeps the modules array identical for the same set, whatever order Modules
        // yields.
        foreach (var m in license.Modules.Select(x => x.ToString()).Order(StringComparer.Ordinal))
        {
            modules.Add(m);
        }

        // IsTrial is tested first, so a trial reports "trial" even when IsValid is also true.
        var status = license.IsTrial ? "trial" : license.IsValid ? "valid" : "invalid";

        // expiresAt is set only for a trial with a known end, as round-trip "O" text in UTC.
        // Otherwise it is null.
        var body = new JsonObject
        {
            ["product"] = Product,
            ["installId"] = installId,
            ["version"] = Clip(license.AppVersion, 32),
            ["package"] = license.Mode.ToString(),
            ["os"] = Clip(RuntimeInformation.OSDescription, 100),
            ["terminalCount"] = facts.TerminalCount,
            ["fiscalEnabled"] = facts.FiscalEnabled,
            ["business"] = business,
            // Lisans özeti — durum, modüller ve deneme bitişi.
            ["license"] = new JsonObject
            {
                ["status"] = status,
                ["licenseId"] = null, // kimlik installId ile makineye bağlı
                ["modules"] = modules,
                ["expiresAt"] = license.IsTrial && license.TrialEndsUtc is { } end
                    ? end.ToUniversalTime().ToString("O")
                    : null,
            },
        };

        if (update is not null) // güncelleme durumu yoksa anahtar hiç eklenmez
        {
            body["update"] = new JsonObject
            {
                ["state"] = Clip(update.State, 20),
                ["lastError"] = Clip(update.LastError, 300),
                ["lastAttemptAt"] = update.LastAttemptAt is { } at ? at.ToUniversalTime().ToString("O") : null,
                ["requestId"] = Clip(update.RequestId, 64),
            };
        }

        return body;
    }
}
