/*
 * Runs the app's update cycle: it fetches a signed manifest from the configured server, downloads
 * the named installer with size and SHA-256 checks, and waits for the night window and the install
 * gate when needed. It then copies the installer into a fresh run directory and hands it to the
 * launcher. Mutable status lives in fields guarded by _sync, while _work lets only one CheckAsync
 * or ProcessAsync body run at a time. RequestInstall and Kick signal _wake, so a loop blocked in
 * WaitForWorkAsync calls ProcessAsync next. A state file records the target version, request id,
 * attempt time and failed ids, so Initialize at the next start can judge whether the launched
 * installer reached its target.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pellenex.Infrastructure.Licensing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Pellenex.Infrastructure.Updates;

/// <summary>
/// Güncelleme denetimi, indirmesi ve kurulumu: arka plan döngüsü (denetim + indirme + kurulum) ve uzak istek akışı.
/// </summary>
public sealed class UpdateService : IUpdateRemoteSink
{
    /// <summary>Son kurulum denemesinin durum dosyası.</summary>
    private const string StateFileName = "son-deneme.json";

    /// <summary>Kurulum bu süre içinde tamamlanmazsa deneme başarısız sayılır.</summary>
    internal static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

    private readonly HttpClient _http;
    private readonly IOptions<UpdateOptions> _options;
    private readonly IOptions<LicenseOnlineOptions> _server;
    /// <summary>
    /// Supplies the raw installed version string; CurrentVersion reduces it to its first three
    /// numeric parts.
    /// </summary>
    private readonly Func<string> _installedVersion;
    private readonly IUpdateInstallGate _gate;
    private readonly IUpdateLauncher _launcher;
    private readonly Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters _key;
    private readonly TimeProvider _time;
    private readonly ILogger<UpdateService> _logger;
    /// <summary>
    /// Guards every mutable field below; C# forbids await inside a lock, so each guarded section is
    /// short and synchronous.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Held by CheckAsync and ProcessAsync, so a manifest check and a download or install never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _work = new(1, 1);
    /// <summary>
    /// Starts at 0 with a maximum of 1, so several Kick calls before the loop wakes collapse into
    /// one signal.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Request ids whose attempt failed; RequestRemoteAsync ignores these ids, and WriteStateFile
    /// persists them across restarts.
    /// </summary>
    private readonly HashSet<string> _failedIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Moves through Idle, Checking, Available, Downloading, Ready, Installing and Failed under
    /// _sync.
    /// </summary>
    private UpdateState _state = UpdateState.Idle;
    /// <summary>
    /// Last manifest accepted by UpdateManifestVerifier; null when the server had none, returned
    /// 404, or the token was rejected.
    /// </summary>
    private UpdateManifest? _manifest;
    /// <summary>
    /// Download percentage; Snapshot reports it only while the state is Downloading.
    /// </summary>
    private int? _progress;
    private DateTime? _lastChecked;
    private string? _lastError;
    /// <summary>
    /// Text explaining why a ready update is waiting (night window or gate); cleared by new
    /// requests, Cancel, Fail and a launch.
    /// </summary>
    private string? _deferred;
    /// <summary>
    /// The queued install request; it holds the manifest version at request time, so
    /// ProcessCoreAsync can drop it when the manifest changes.
    /// </summary>
    private UpdatePendingInfo? _pending;
    /// <summary>
    /// Set only for requests whose source is "remote"; Fail and Install failures add it to
    /// _failedIds.
    /// </summary>
    private string? _pendingRequestId;
    /// <summary>
    /// UTC time of the last launch or failure; ExpireStuckInstall measures the install timeout from
    /// it.
    /// </summary>
    private DateTime? _lastAttempt;
    private string? _lastAttemptId;
    /// <summary>İndirmeyi izleyen iptal kaynağı; iptal komutu indirmeyi buradan durdurur.</summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>Başlatılan kurulum dosyasına yazmayı engelleyen açık okuma tutamacı.</summary>
    private FileStream? _installLock;
    /// <summary>
    /// Makes Initialize run only once per instance.
    /// </summary>
    private bool _initialized;

    public UpdateService(HttpClient http, IOptions<UpdateOptions> options, IOptions<LicenseOnlineOptions> server, Func<string> installedVersion,
        IUpdateInstallGate gate, IUpdateLauncher launcher,
        Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters key, TimeProvider time, ILogger<UpdateService> logger)
    {
        _http = http;
        _options = options;
        _server = server;
        _installedVersion = installedVersion;
        _gate = gate;
        _launcher = launcher;
        // With no injected key, an embedded PEM public key is parsed; every manifest token is
        // checked against _key.
        _key = key ?? UpdateManifestVerifier.ParsePublicKey("-----BEGIN PUBLIC KEY-----\nMCowBQYDK2VwAyEAvYrYWX76gXMGeuKHqEpemny1wgc1/xPE4TpgAltCPFc=\n-----END PUBLIC KEY-----");
        // Injectable clock, used both for manifest checks and for the install timeout and night
        // window.
        _time = time ?? TimeProvider.System;
        _logger = logger;
    }

    /// <summary>Güncelleme dizini; ayarda yoksa program verisi altında varsayılan.</summary>
    public string UpdateDirectory
    {
        get
        {
            // A blank setting falls back to CommonApplicationData\Pellenex\Guncelleme.
            var d = _options.Value.Directory;
            return string.IsNullOrWhiteSpace(d)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "Guncelleme")
                : d;
        }
    }

    public bool Enabled => _options.Value.Enabled;

    /// <summary>Kurulu sürüm (ilk üç sayı); okunamazsa "0.0.0".</summary>
    public string CurrentVersion
    {
        get
        {
            var m = System.Text.RegularExpressions.Regex.Match(_installedVersion() ?? string.Empty, @"^\d+\.\d+\.\d+");
            return m.Success ? m.Value : "0.0.0";
        }
    }

    public UpdateSnapshot Snapshot()
    {
        // The whole snapshot is built under one lock, so its fields come from one consistent
        // moment; a null progress while Downloading shows as 0.
        lock (_sync)
            return new UpdateSnapshot(
                CurrentVersion,
                _manifest is null ? null : new UpdateAvailableInfo(_manifest.Version, _manifest.Notes, _manifest.Date, _manifest.Size),
                _state,
                _state == UpdateState.Downloading ? (_progress ?? 0) : null,
                _lastChecked,
                _lastError,
                _pending,
                _deferred);
    }

    /// <summary>Uzak rapor için durum özeti; hata metni 300 karakterle sınırlanır.</summary>
    public UpdateReportState Report()
    {
        // A 450-character error is cut to its first 300; the pending remote id takes priority over
        // the last attempted id.
        lock (_sync)
            return new UpdateReportState(_state.ToString(),
                _lastError is null ? null : (_lastError.Length <= 300 ? _lastError : _lastError[..300]),
                _lastAttempt,
                _pendingRequestId ?? _lastAttemptId);
    }

    /// <summary>Başlangıçta bir kez çağrılır; önceki kurulum denemesinin sonucunu durum dosyasından okur.</summary>
    public void Initialize()
    {
        // The flag is not guarded by _sync, so this relies on being called once at startup.
        if (_initialized)
            return;
        _initialized = true;
        try
        {
            // With no update directory there is nothing to recover, and none is created here.
            if (!Directory.Exists(UpdateDirectory))
                return;
            EnsureDirectory();
            // Removes run directories left by earlier launches before the previous attempt is
            // evaluated.
            UpdateDirectorySecurity.CleanupRunDirectories(UpdateDirectory);
            var statePath = Path.Combine(UpdateDirectory, StateFileName);
            if (!File.Exists(statePath))
                return;
            using var doc = JsonDocument.Parse(File.ReadAllText(statePath));
            // Failed ids load before the version checks, so they survive even when the target
            // below cannot be parsed.
            if (doc.RootElement.TryGetProperty("failedIds", out var failed) && failed.ValueKind == JsonValueKind.Array)
                foreach (var f in failed.EnumerateArray())
                    if (f.GetString() is string id)
                        _failedIds.Add(id);
            var target = doc.RootElement.TryGetProperty("target", out var t) ? t.GetString() : null;
            var attemptedId = doc.RootElement.TryGetProperty("requestId", out var rid) ? rid.GetString() : null;
            if (doc.RootElement.TryGetProperty("attemptedAt", out var at) && at.TryGetDateTime(out var attemptedAt))
                _lastAttempt = attemptedAt;
            _lastAttemptId = attemptedId;
            var targetVersion = UpdateManifestVerifier.ParseVersion(target);
            var currentVersion = UpdateManifestVerifier.ParseVersion(CurrentVersion);
            // Fail and successful completions write a null target, so after them this returns
            // without changing state.
            if (targetVersion is null || currentVersion is null)
                return;
            // Example: target 1.5.0 with 1.5.0 installed counts as success; with 1.4.2 still
            // installed, the attempt counts as failed and points to the install log.
            if (currentVersion >= targetVersion)
            {
                _logger.LogInformation("Güncelleme tamamlandı: {Version}.", target);
                CleanupInstallers();
                // Clearing the target stops the next start from judging the same attempt again;
                // failed ids and the attempt time are kept.
                WriteStateFile(null, null);
            }
            else
            {
                lock (_sync)
                {
                    _state = UpdateState.Failed;
                    _lastError = $"Kurulum tamamlanmadı (hedef {target}). Ayrıntı: kurulum-{target}.log";
                }
                // The failed remote id is remembered, so the same request cannot trigger another
                // attempt.
                if (attemptedId is not null)
                    _failedIds.Add(attemptedId);
                WriteStateFile(null, null);
            }
        }
        catch (Exception ex)
        {
            // Any read, parse or directory error leaves the service in its default Idle state.
            _logger.LogDebug("Güncelleme durum dosyası okunamadı ({Type}).", ex.GetType().Name);
        }
    }

    /// <summary>
    /// İmzalı güncelleme bildirimini sunucudan denetler (20 sn zaman aşımı).
    /// </summary>
    public async Task CheckAsync(bool manual, CancellationToken ct)
    {
        if (!Enabled)
            return;
        // Waits while a ProcessAsync run holds the lock; cancelling ct while waiting throws before
        // any check starts.
        await _work.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await CheckCoreAsync(manual, ct).ConfigureAwait(false);
        }
        finally
        {
            _work.Release();
        }
    }

    /// <summary>
    /// Turns an install that never reported back into a failure, so the service is not stuck in
    /// Installing forever.
    /// </summary>
    private void ExpireStuckInstall()
    {
        FileStream? resolved;
        string? targetVersion;
        lock (_sync)
        {
            // Example: launched at 02:10 UTC and checked at 02:41, elapsed is 31 minutes, at least
            // the 30-minute limit, so the install is expired.
            if (_state != UpdateState.Installing || _lastAttempt is not { } started
                || _time.GetUtcNow().UtcDateTime - started < InstallTimeout)
                return;
            // The lock handle is taken out under _sync but disposed outside it, keeping the locked
            // section free of I/O.
            resolved = _installLock;
            _installLock = null;
            targetVersion = _manifest?.Version;
            // When a pending remote id still exists, Fail records it itself; this branch covers
            // attempts whose id survives only as _lastAttemptId.
            if (_pendingRequestId is null && _lastAttemptId is not null)
                _failedIds.Add(_lastAttemptId);
        }
        try { resolved?.Dispose(); }
        catch (Exception) { }
        _logger.LogWarning("Güncelleme kurulumu {Minutes} dakikada tamamlanmadı; deneme başarısız sayıldı.", (int)InstallTimeout.TotalMinutes);
        // The message names the same kurulum-<version>.log file that Install passes to the
        // installer.
        Fail(targetVersion is null ? "Kurulum tamamlanmadı (süre aşıldı)."
            : $"Kurulum tamamlanmadı (hedef {targetVersion}, süre aşıldı). Ayrıntı: kurulum-{targetVersion}.log");
    }

    private async Task CheckCoreAsync(bool manual, CancellationToken ct)
    {
        // Runs first, so a timed-out install does not block checks through the Installing test
        // below.
        ExpireStuckInstall();
        // The manifest is not replaced while a download or install is using it.
        lock (_sync)
            if (_state is UpdateState.Downloading or UpdateState.Installing)
                return;
        // The URL must be absolute and HTTPS unless AllowInsecureServer is set; automatic checks
        // skip silently, and only manual ones show an error.
        if (!Uri.TryCreate(_server.Value.ServerUrl, UriKind.Absolute, out var server)
            || (server.Scheme != Uri.UriSchemeHttps && !_server.Value.AllowInsecureServer))
        {
            if (manual)
                SetError("Güncelleme sunucusu adresi geçersiz.");
            return;
        }
        // The previous state is kept, so failures and caller cancellation can restore it.
        var prev = SetState(UpdateState.Checking);
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second limit combines with the caller token; if only this limit fires, ct is
            // not cancelled, so the general catch handles it.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(server, "/api/guncelleme/pellenex"));
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            // Headers are read first so ReadLimitedAsync can cap the body at 32 KiB instead of
            // buffering it all.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            UpdateManifest? parsed = null;
            if (resp.StatusCode == System.Net.HttpStatusCode.OK)
            {
                var payload = await ReadLimitedAsync(resp, 32 * 1024, cts.Token).ConfigureAwait(false);
                string? token = null;
                try
                {
                    // The body must be a JSON object with a "token" string; malformed JSON leaves
                    // token null for the verifier to judge.
                    using var doc = JsonDocument.Parse(payload);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("token", out var t))
                        token = t.GetString();
                }
                catch (JsonException)
                {
                }
                // Verify receives the current version and time; a null result means the token
                // failed its signature, field or version rules.
                parsed = UpdateManifestVerifier.Verify(token, _key, CurrentVersion, _time.GetUtcNow());
                if (parsed is null)
                    _logger.LogWarning("Güncelleme bildirimi reddedildi (imza/alan/sürüm kuralları).");
            }
            else if (resp.StatusCode != System.Net.HttpStatusCode.NotFound)
            {
                // 404 falls through with parsed null and counts as "no update"; any other non-OK
                // status goes to the general catch.
                throw new HttpRequestException("HTTP " + (int)resp.StatusCode);
            }
            lock (_sync)
            {
                _manifest = parsed;
                _lastChecked = _time.GetUtcNow().UtcDateTime;
                // An automatic check after a failure keeps Failed and its error visible while an
                // update still exists; a manual check, or no update, clears them.
                if (!manual && prev == UpdateState.Failed && parsed is not null)
                    _state = UpdateState.Failed;
                else
                {
                    _lastError = null;
                    _state = parsed is null ? UpdateState.Idle : UpdateState.Available;
                }
                // With no update, any queued request is dropped along with the manifest.
                if (parsed is null)
                {
                    _pending = null;
                    return;
                }
                // A request for a different version is dropped; one for the same version stays
                // queued.
                if (_pending is not null && _pending.Version != parsed.Version)
                    _pending = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only caller cancellation reaches here; the state is restored and the exception is
            // rethrown to the caller.
            SetState(prev);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Güncelleme bildirimi alınamadı ({Type}).", ex.GetType().Name);
            lock (_sync)
            {
                // Network, size-limit and timeout errors restore the earlier state; Checking
                // itself falls back to Idle, and only manual checks set an error.
                _state = prev == UpdateState.Checking ? UpdateState.Idle : prev;
                if (manual)
                    _lastError = "Güncelleme sunucusuna ulaşılamadı.";
            }
        }
    }

    public bool RequestInstall(string source, string when, string? requestId, out string? error)
    {
        error = null;
        // Validation failures return an error text without changing any state.
        if (!Enabled)
        {
            error = "Güncelleme kapalı.";
            return false;
        }
        if (when != "now" && when != "night")
        {
            error = "Geçersiz zaman.";
            return false;
        }
        lock (_sync)
        {
            // A running install cannot be replaced; other states, including Downloading, accept
            // the new request.
            if (_state == UpdateState.Installing)
            {
                error = "Kurulum zaten sürüyor.";
                return false;
            }
            if (_manifest is null)
            {
                error = "Kurulacak yeni sürüm yok.";
                return false;
            }
            // The request captures the manifest version now, so a later manifest change makes
            // ProcessCoreAsync discard it.
            _pending = new UpdatePendingInfo(source, when, _manifest.Version);
            // Local requests carry no id, so their failures never enter _failedIds.
            _pendingRequestId = source == "remote" ? requestId : null;
            _deferred = null;
            // Clearing a failure lets the UI show the update as available again; ProcessCoreAsync
            // downloads again from Failed as well.
            if (_state == UpdateState.Failed)
            {
                _state = UpdateState.Available;
                _lastError = null;
            }
        }
        // The loop is woken outside the lock; a wake already pending is not doubled.
        Kick();
        return true;
    }

    /// <summary>
    /// Uzak isteği yalnız imzalı bildirimdeki sürümle eşleşirse gece kurulumu olarak kabul eder.
    /// </summary>
    public async Task RequestRemoteAsync(string version, string when, string requestId, CancellationToken ct)
    {
        // Every rejection here is silent, with no error stored, because the request came from
        // outside.
        if (!Enabled || !_options.Value.AllowRemote)
            return;
        if (when != "now" && when != "night")
            return;
        // Ids must be non-blank and at most 64 characters, which also bounds what the state file
        // persists.
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 64)
            return;
        // A remote id that already failed once is never retried.
        if (_failedIds.Contains(requestId))
            return;
        // An existing request, download or install takes precedence over a new remote request.
        lock (_sync)
            if (_pending is not null || _state is UpdateState.Downloading or UpdateState.Installing)
                return;
        // A fresh automatic check makes the version comparison below use a just-verified manifest,
        // and no error is set if the server is unreachable.
        await CheckAsync(false, ct).ConfigureAwait(false);
        lock (_sync)
        {
            // The remote version must equal the signed manifest version exactly, so a remote
            // command cannot pick an arbitrary version.
            if (_manifest is null || _manifest.Version != version)
            {
                _logger.LogInformation("Uzak güncelleme isteği yok sayıldı (imzalı bildirimdeki sürümle eşleşmiyor).");
                return;
            }
        }
        // The request is always queued as "night", whatever `when` asked for; ProcessCoreAsync
        // also forces the night window for remote sources.
        if (RequestInstall("remote", "night", requestId, out _))
            _logger.LogInformation("Uzak güncelleme isteği kabul edildi: {Version} (istenen {When}, uygulama gece).", version, when);
    }

    /// <summary>Bekleyen isteği anında iptal eder; kurulum sürüyorsa reddedilir (false).</summary>
    public bool Cancel()
    {
        lock (_sync)
        {
            // Once the installer is launched, the request cannot be withdrawn.
            if (_state == UpdateState.Installing)
                return false;
            _pending = null;
            _pendingRequestId = null;
            _deferred = null;
            // Cancelling the download token makes DownloadAsync delete the partial file and return
            // false.
            _downloadCts?.Cancel();
            // Ready and Failed also fall back, so a cancelled download or failure shows the update
            // as available; Idle, Checking and Available stay as they are.
            if (_state is UpdateState.Downloading or UpdateState.Ready or UpdateState.Failed)
                _state = _manifest is null ? UpdateState.Idle : UpdateState.Available;
        }
        return true;
    }

    public void Kick()
    {
        // A second Release before the loop consumes the first would exceed the maximum of 1; it is
        // ignored because one wake is enough.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Returns true when Kick signalled and false when the timeout passed first.
    /// </summary>
    public Task<bool> WaitForWorkAsync(TimeSpan timeout, CancellationToken ct) => _wake.WaitAsync(timeout, ct);

    /// <summary>Tetiklenen işi ilerletir: indirir, kapıyı sorar, kurar.</summary>
    public async Task ProcessAsync(CancellationToken ct)
    {
        // Caller cancellation ends quietly; any other exception becomes a Failed state with the
        // exception type as the error.
        if (!Enabled)
            return;
        try
        {
            await _work.WaitAsync(ct).ConfigureAwait(false);
            try { await ProcessCoreAsync(ct).ConfigureAwait(false); }
            finally { _work.Release(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Güncelleme işlemi hata verdi ({Type}).", ex.GetType().Name);
            Fail("Beklenmeyen hata: " + ex.GetType().Name);
        }
    }

    private async Task ProcessCoreAsync(CancellationToken ct)
    {
        // Expiring first lets a timed-out install be replaced by a newer request on the same pass.
        ExpireStuckInstall();
        UpdatePendingInfo? pending;
        UpdateManifest? m;
        UpdateState state;
        // Fields are copied under the lock, and the steps below work on these copies while the
        // lock is released.
        lock (_sync)
        {
            pending = _pending;
            m = _manifest;
            state = _state;
        }
        if (pending is null || state == UpdateState.Installing)
            return;
        // A manifest that vanished or changed version silently drops the request instead of
        // installing something not asked for.
        if (m is null || m.Version != pending.Version)
        {
            lock (_sync)
                _pending = null;
            return;
        }
        // Ready skips the download; any other state falls to the Ready test below and stops there.
        if (state is UpdateState.Idle or UpdateState.Available or UpdateState.Failed)
        {
            if (!await DownloadAsync(m, ct).ConfigureAwait(false))
                return;
        }
        // Cancel may have cleared the request or reset the state during the download.
        lock (_sync)
            if (_pending is null || _state != UpdateState.Ready)
                return; // indirme sürerken iptal edildiyse kurulmaz
        // The night check comes after the download, so the file is ready when the window opens;
        // outside it, the request waits for a later wake.
        if (pending.When == "night" || pending.Source == "remote")
        {
            if (!InNightWindow())
            {
                lock (_sync)
                    _deferred = "Gece penceresi (03:00-05:00) bekleniyor.";
                return;
            }
        }
        string? reason;
        // A gate error becomes a reason, so an unreadable gate defers the install instead of
        // allowing it; cancellation still propagates.
        try { reason = await _gate.BlockReasonAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { reason = "Kurulum kapısı okunamadı (" + ex.GetType().Name + ")."; }
        if (reason is not null)
        {
            lock (_sync)
                _deferred = "Ertelendi: " + reason;
            return;
        }
        // Install runs synchronously and ends in Installing or Failed.
        Install(m, pending);
    }

    private bool InNightWindow()
    {
        var o = _options.Value;
        var h = _time.GetLocalNow().Hour;
        // Hours use local time. Start 3 and end 5 give hours 3 and 4; start 23 and end 2 wrap to
        // 23, 0 and 1; equal hours never match.
        return o.NightStartHour <= o.NightEndHour ? h >= o.NightStartHour && h < o.NightEndHour : h >= o.NightStartHour || h < o.NightEndHour;
    }

    /// <summary>
    /// İndirir, boyut ve SHA-256 ile doğrular, <c>.part</c> dosyasını kesin adla yerine koyar.
    /// Doğrulama başarısızsa <c>.part</c> silinir. Dosya zaten yerinde ve doğruysa yeniden indirilmez.
    /// </summary>
    private async Task<bool> DownloadAsync(UpdateManifest m, CancellationToken ct)
    {
        // Repeats the server check, because the URL setting may have changed since the manifest
        // was fetched.
        if (!Uri.TryCreate(_server.Value.ServerUrl, UriKind.Absolute, out var server)
            || (server.Scheme != Uri.UriSchemeHttps && !_server.Value.AllowInsecureServer))
        {
            Fail("Güncelleme sunucusu adresi geçersiz.");
            return false;
        }
        // The file name goes into both a local path and a URL, so it is vetted before either is
        // built.
        if (!UpdateManifestVerifier.IsSafeFileName(m.File))
        {
            Fail("Geçersiz dosya adı.");
            return false;
        }
        var dir = EnsureDirectory();
        var current = Path.Combine(dir, m.File);
        var partPath = current + ".part";
        // Other installers and partial files are removed; only the target name survives.
        CleanupOthers(dir, keep: m.File);
        // A file already in place with the right size and hash moves straight to Ready without
        // touching the network.
        if (File.Exists(current) && await VerifyFileAsync(current, m, ct).ConfigureAwait(false))
        {
            lock (_sync)
            {
                _state = UpdateState.Ready;
                _progress = 100;
                _lastError = null;
            }
            return true;
        }
        // Any mismatched file at the final name is removed before downloading again.
        TryDelete(current);
        CancellationTokenSource downloadCts;
        lock (_sync)
        {
            _downloadCts?.Dispose();
            // The previous source is disposed, and the new one links to ct so both Cancel and
            // shutdown stop the download.
            _downloadCts = downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _state = UpdateState.Downloading;
            _progress = 0;
            _lastError = null;
        }
        // Both limits are clamped, to at least 1 second of inactivity and 1 minute overall.
        var inactivity = TimeSpan.FromSeconds(Math.Max(1, _options.Value.DownloadInactivitySeconds));
        using var wholeCts = new CancellationTokenSource(TimeSpan.FromMinutes(Math.Max(1, _options.Value.DownloadMaxMinutes)));
        // Fires on Cancel, on shutdown, at the overall limit, or when CancelAfter is not re-armed
        // in time.
        using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(downloadCts.Token, wholeCts.Token);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(server, "/api/guncelleme/pellenex/" + m.File));
            // Re-armed before every read, so the inactivity limit applies to each wait rather than
            // the whole transfer; with 30 seconds, each read must finish within 30 seconds.
            idleCts.CancelAfter(inactivity);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, idleCts.Token).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException("HTTP " + (int)resp.StatusCode);
            // A Content-Length header that disagrees fails early; with no header, the byte count
            // below decides.
            if (resp.Content.Headers.ContentLength is { } cl && cl != m.Size)
            {
                Fail("İndirme boyutu bildirimle uyuşmuyor.");
                return false;
            }
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            await using (var src = await resp.Content.ReadAsStreamAsync(idleCts.Token).ConfigureAwait(false))
            {
                await using var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                var buf = new byte[81920];
                while (true)
                {
                    idleCts.CancelAfter(inactivity);
                    var n = await src.ReadAsync(buf, idleCts.Token).ConfigureAwait(false);
                    if (n <= 0)
                        break;
                    total += n;
                    // Stops an oversized body at once; the general catch below deletes the partial
                    // file.
                    if (total > m.Size)
                        throw new InvalidDataException("size");
                    hash.AppendData(buf, 0, n);
                    await fs.WriteAsync(buf.AsMemory(0, n), idleCts.Token).ConfigureAwait(false);
                    lock (_sync)
                        _progress = (int)(total * 100 / m.Size);
                }
            }
            // Compared ordinally against lowercase hex, so the manifest hash must be lowercase hex
            // to match.
            var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (total != m.Size || actual != m.Sha256)
            {
                TryDelete(partPath);
                Fail("İndirilen dosya doğrulanamadı (boyut/SHA-256); silindi.");
                return false;
            }
            // The final name is written only by this move, after size and hash are verified.
            File.Move(partPath, current, overwrite: true);
            lock (_sync)
            {
                _state = UpdateState.Ready;
                _progress = 100;
            }
            return true;
        }
        catch (OperationCanceledException) when (idleCts.IsCancellationRequested)
        {
            // İndirme iptal edilmediyse süre aşımıdır; iptal edildiyse durum geri alınır.
            TryDelete(partPath);
            // If the download token was not cancelled, the idle or overall limit fired, which
            // counts as a timeout failure.
            if (!downloadCts.IsCancellationRequested)
            {
                Fail("İndirme zaman aşımına uğradı.");
                return false;
            }
            // Cancel may already have reset the state; it is changed only if it is still
            // Downloading.
            lock (_sync)
            {
                if (_state == UpdateState.Downloading)
                    _state = _manifest is null ? UpdateState.Idle : UpdateState.Available;
            }
            // Shutdown is rethrown so ProcessAsync ends quietly; a user Cancel just returns false.
            if (ct.IsCancellationRequested)
                throw;
            return false;
        }
        catch (Exception ex)
        {
            // HTTP errors, size overflow and file errors all end here with the partial file
            // removed.
            TryDelete(partPath);
            _logger.LogDebug("Güncelleme indirilemedi ({Type}).", ex.GetType().Name);
            Fail("Güncelleme indirilemedi.");
            return false;
        }
    }

    /// <summary>
    /// Var olan dosyanın boyutunu ve SHA-256 özetini bildirimle karşılaştırır; okunamazsa false.
    /// </summary>
    private static async Task<bool> VerifyFileAsync(string path, UpdateManifest m, CancellationToken ct)
    {
        // Only IOException yields false; other exceptions, such as access denial, propagate to the
        // caller.
        try
        {
            await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            // The hash is computed only when the length already matches.
            return fs.Length == m.Size && await Sha256HexAsync(fs, ct).ConfigureAwait(false) == m.Sha256;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static async Task<string> Sha256HexAsync(Stream s, CancellationToken ct)
    {
        // Rewinds first, because callers pass streams that were already read or copied; the stream
        // must be seekable.
        s.Position = 0;
        var hash = await SHA256.HashDataAsync(s, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// İndirilen dosyayı yeniden doğrular, ayrı bir çalıştırma dizinine kopyalar, kopyayı da doğrular ve sessiz kurulumu başlatır;
    /// kopya kurulum süresince okuma tutamacıyla açık tutulur.
    /// </summary>
    private void Install(UpdateManifest m, UpdatePendingInfo pending)
    {
        // Tracked outside the try, so the catch can release whichever handles were open when a
        // step threw.
        FileStream? installLock = null;
        FileStream? verify = null;
        string? runDir = null;
        try
        {
            var dir = EnsureDirectory();
            var current = Path.Combine(dir, m.File);
            UpdateDirectorySecurity.CleanupRunDirectories(dir);
            // FileShare.Read blocks writers between this verification and the copy, which reads
            // from the same handle.
            verify = new FileStream(current, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (verify.Length != m.Size || Sha256HexAsync(verify, CancellationToken.None).GetAwaiter().GetResult() != m.Sha256)
            {
                verify.Dispose();
                verify = null;
                TryDelete(current);
                Fail("Kurulum dosyası son doğrulamada tutmadı; silindi.");
                return;
            }
            // A fresh run directory per attempt keeps the launched copy apart from the downloaded
            // file.
            runDir = UpdateDirectorySecurity.CreateRunDirectory(dir, _options.Value.HardenDirectory);
            var installer = Path.Combine(runDir, m.File);
            // CreateNew throws if a file already exists, so the copy never reuses an existing
            // file.
            using (var copyVerify = new FileStream(installer, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                verify.Position = 0;
                verify.CopyTo(copyVerify);
                copyVerify.Flush(flushToDisk: true);
            }
            verify.Dispose();
            verify = null;
            // The copy is reopened with FileShare.Read and verified again; the handle stays open
            // during the install to block writes.
            installLock = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (installLock.Length != m.Size || Sha256HexAsync(installLock, CancellationToken.None).GetAwaiter().GetResult() != m.Sha256)
            {
                installLock.Dispose();
                installLock = null;
                Fail("Kurulum kopyası doğrulamada tutmadı.");
                return;
            }
            // The log name matches the one Initialize and ExpireStuckInstall report on failure.
            var log = Path.Combine(dir, "kurulum-" + m.Version + ".log");
            string? attempt;
            lock (_sync)
                attempt = _pendingRequestId;
            // Written before launch, because the installer may end this process; Initialize then
            // compares this target with the installed version.
            WriteStateFile(m.Version, attempt);

            lock (_sync)
            {
                _state = UpdateState.Installing;
                // ExpireStuckInstall measures the 30-minute limit from this timestamp.
                _lastAttempt = _time.GetUtcNow().UtcDateTime;
                _lastAttemptId = attempt;
                _deferred = null;
                _lastError = null;
            }

            // Asks the installer to run silently without message boxes or a restart, writing its
            // log to the quoted path.
            var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"" + log + "\"";
            _logger.LogWarning("Güncelleme kurulumu başlatılıyor: {Version} ({Source}).", m.Version, pending.Source);
            _launcher.Launch(installer, args);
            // Ownership moves to the field only after Launch returns; if Launch throws, the catch
            // disposes the handle instead.
            _installLock = installLock;
            installLock = null;
        }
        catch (Exception ex)
        {
            verify?.Dispose();
            installLock?.Dispose();
            // The partial run directory is deleted without following links; errors while deleting
            // are ignored.
            if (runDir is not null)
                try { UpdateDirectorySecurity.DeleteWithoutFollowingLinks(runDir); } catch (Exception) { }
            _logger.LogWarning("Güncelleme kurulumu başlatılamadı ({Type}).", ex.GetType().Name);
            Fail("Kurulum başlatılamadı: " + ex.GetType().Name);
            lock (_sync)
            {
                var id = _pendingRequestId;
                if (id is not null)
                    _failedIds.Add(id);
            }
        }
    }

    private UpdateState SetState(UpdateState s)
    {
        lock (_sync)
        {
            // Returns the replaced state so callers can restore it later.
            var prev = _state;
            _state = s;
            return prev;
        }
    }

    private void SetError(string e)
    {
        lock (_sync)
            _lastError = e;
    }

    private void Fail(string error)
    {
        lock (_sync)
        {
            // Clears every part of the request, so nothing stays queued after a failure.
            _state = UpdateState.Failed;
            _lastError = error;
            _pending = null;
            _progress = null;
            _deferred = null;
            _lastAttempt = _time.GetUtcNow().UtcDateTime;
            var req = _pendingRequestId;
            // A remote request's id is recorded, so RequestRemoteAsync ignores that id from now
            // on.
            if (req is not null)
            {
                _failedIds.Add(req);
                _lastAttemptId = req;
            }
            _pendingRequestId = null;
        }
        // The null target stops Initialize from treating the failure as an unfinished install; the
        // write happens outside the lock.
        WriteStateFile(null, null);
    }

    private string EnsureDirectory()
        => UpdateDirectorySecurity.EnsureSecure(UpdateDirectory, _options.Value.HardenDirectory);

    /// <summary>Hedef sürümü, istek kimliğini, son deneme zamanını ve başarısız kimlikleri durum dosyasına yazar.</summary>
    private void WriteStateFile(string? target, string? requestId)
    {
        try
        {
            var dir = EnsureDirectory();
            // Property names match what Initialize reads: target, requestId, attemptedAt and
            // failedIds.
            var json = JsonSerializer.Serialize(new { target, requestId, attemptedAt = _lastAttempt, failedIds = _failedIds.ToArray() });
            File.WriteAllText(Path.Combine(dir, StateFileName), json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Güncelleme durum dosyası yazılamadı ({Type}).", ex.GetType().Name);
        }
    }

    /// <summary>
    /// A null keep matches no file name, so every installer file in the directory is deleted.
    /// </summary>
    private void CleanupInstallers() => CleanupOthers(UpdateDirectory, keep: null);

    /// <summary>Dizindeki "Pellenex-Kurulum-*" dosyalarından <paramref name="keep"/> dışındakileri siler.</summary>
    private static void CleanupOthers(string dir, string? keep)
    {
        try
        {
            if (!Directory.Exists(dir))
                return;
            // The pattern also matches ".part" files; the kept name is compared
            // case-insensitively.
            foreach (var f in Directory.EnumerateFiles(dir, "Pellenex-Kurulum-*"))
                if (!string.Equals(Path.GetFileName(f), keep, StringComparison.OrdinalIgnoreCase))
                    TryDelete(f);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Failures to delete are ignored; leftovers are removed on a later cleanup pass.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Yanıt gövdesini en fazla <paramref name="max"/> bayta kadar okur.</summary>
    private static async Task<string> ReadLimitedAsync(HttpResponseMessage resp, int max, CancellationToken ct)
    {
        await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        while (true)
        {
            var n = await s.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n <= 0)
                break;
            // Example with max 32768: eight 4096-byte reads fill it exactly, and any further bytes
            // throw.
            if (ms.Length + n > max)
                throw new InvalidDataException("yanıt çok büyük");
            ms.Write(buf, 0, n);
        }
        // The collected bytes are decoded as UTF-8 before JSON parsing.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Güncelleme istemcisi; zaman aşımları istek başına iptal kaynaklarıyla yönetildiğinden istemci zaman aşımı sınırsızdır.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        // yönlendirmeler izlenmez
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        // With an infinite client timeout, only the per-request token sources end requests: 20
        // seconds for checks, and the idle and overall limits for downloads.
        return new HttpClient(handler, disposeHandler: true) { Timeout = Timeout.InfiniteTimeSpan };
    }
}
