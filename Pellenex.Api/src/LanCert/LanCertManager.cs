/*
 * Keeps this machine's public LAN certificate current with the license server. The delay returned
 * by InitialDelay and by each EnsureCertificateAsync round schedules the next round. CheckIpAsync
 * reports the chosen LAN IP and receives the hostname the certificate is issued for.
 * ProbeRebindAsync checks that the hostname resolves back to that IP whenever NeedsProbe is set.
 * Durable progress (hostname, last IP, pending order) lives in LanState, which is loaded from the
 * store and saved after each change; error counts and flags go to the shared LanCertStatus that
 * Snapshot reads.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.LanCert;

public sealed class LanCertManager
{
    /// <summary>IP bildirimi yenileme periyodu (jitter uygulanır)</summary>
    public static readonly TimeSpan IpRefreshPeriod = TimeSpan.FromHours(3);

    private readonly LanCertOptions _o;
    private readonly ILanCertClient _client;
    private readonly ILanCertStore _store;
    private readonly CertHolder _holder;
    private readonly LanCertStatus _status;
    private readonly ILanInterfaceProvider _ifs;
    private readonly IRebindProbe _probe;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<double> _random;
    private readonly ILogger<LanCertManager> _log;
    private readonly string _machineId;

    /// <summary>
    /// Loaded once in the constructor and then changed in place; each change to hostname, IP or
    /// pending order is followed by SaveState, so a restart resumes with the same hostname and
    /// pending order.
    /// </summary>
    private LanState _state;

    /// <summary>Döngü + akıl sağlığı probu ile eşzamanlı ensure girişini serileştirir</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LanCertManager(
        IOptions<LanCertOptions> options,
        ILanCertClient client,
        ILanCertStore store,
        CertHolder holder,
        LanCertStatus status,
        ILanInterfaceProvider interfaces,
        IRebindProbe probe,
        ILanLicenseTokenSource tokens,
        ILogger<LanCertManager> log,
        Func<DateTimeOffset>? now = null,
        Func<double>? random = null)
    {
        _o = options.Value;
        _client = client;
        _store = store;
        _holder = holder;
        _status = status;
        _ifs = interfaces;
        _probe = probe;
        _log = log;
        // The clock and random source can be injected; all comparisons use UTC, and _random only
        // feeds the ±10% jitter of LanCertSchedule.Jittered.
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _random = random ?? Random.Shared.NextDouble;
        _machineId = tokens.MachineId;
        _state = store.LoadState();
    }

    public LanState State => _state;

    /// <summary>Döngü yenileme sonrası akıl sağlığı probu yapsın</summary>
    public bool NeedsProbe => _status.NeedProbe;

    public LanCertStatusDto Snapshot() => _status.Snapshot(_holder, _state, _now().UtcDateTime);

    /// <summary>
    /// İlk tur gecikmesi: geçerli, yenileme zamanı gelmemiş ve ana makine adı tutan bir genel
    /// sertifika varsa makineye özgü sabit ofset; aksi halde kısa bir gecikme.
    /// </summary>
    public TimeSpan InitialDelay()
    {
        // The long offset applies only when an installed public certificate is still outside its
        // renewal window (the last third of its validity) and was issued for the current hostname.
        if (_holder.PublicNotAfterUtc is { } notAfter
            && _holder.PublicNotBeforeUtc is { } notBefore
            && !LanCertSchedule.ShouldRenew(notBefore, notAfter, _now().UtcDateTime)
            && _holder.PublicHostname == _state.Hostname)
        {
            // The offset comes from a SHA-256 of the machine id, so a given machine always waits
            // the same span in [0, 12h); without a usable certificate the first round starts after
            // 15 seconds.
            return LanCertSchedule.FixedOffset(_machineId);
        }

        return TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Kayıtlı genel zinciri yükler (ana makine adı biliniyorsa). Ağ çağrısı yapmaz.
    /// </summary>
    public void LoadStored()
    {
        try
        {
            var stored = _store.LoadPublic();
            // Without a known hostname a stored chain can't be checked against a name, so nothing
            // is installed and the self-signed certificate stays in use.
            if (stored is not { } pair || _state.Hostname is null)
                return;
            var (chainPem, key) = pair;
            if (!LanCertMaterial.TryBuild(chainPem, key, out var cert, out var chain, out var error)
                || cert is null)
            {
                _log.LogWarning("Kayıtlı genel sertifika okunamadı: {Error}", error);
                return;
            }
            if (!_holder.TryInstall(cert, chain, _state.Hostname, out error))
            {
                _log.LogWarning("Kayıtlı genel sertifika kullanılamadı: {Error}", error);
                // The certificate was not installed, so it is disposed here; any exception is
                // logged and swallowed so startup continues self-signed.
                cert.Dispose();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Kayıtlı genel sertifika yüklenemedi; self-signed ile sürülüyor.");
        }
    }

    private IPAddress? SelectIp()
        => LanInterfaceSelector.Select(_ifs.Enumerate(), _o.PreferredLanIp);

    /// <summary>Döngü ve akıl sağlığı probu ile eşzamanlı çağrıya karşı serileştirilir.</summary>
    public async Task<bool> CheckIpAsync(CancellationToken ct)
    {
        // Shares _gate with EnsureCertificateAsync. The Core methods assume the gate is already
        // held. SemaphoreSlim is not reentrant, so code inside the gate must call
        // CheckIpCoreAsync; calling CheckIpAsync there would wait forever.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await CheckIpCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns false when no request was sent (no usable IP, or nothing due), and true once the
    /// server was contacted, whether or not that succeeded.
    /// </summary>
    private async Task<bool> CheckIpCoreAsync(CancellationToken ct)
    {
        var ip = SelectIp();
        if (ip is null)
        {
            _status.Failure("lan_ip_yok", "Uygun (özel ağ) LAN IP adresi bulunamadı.", null);
            return false;
        }

        var now = _now().UtcDateTime;
        var ipChanged = _state.LastIp != ip.ToString();
        // Geçmiş zaman: saat geri alındıysa (VM anlık görüntüsü gibi) kalıcı sessizlik olmasın
        var dueByTime = _state.LastIpPostUtc is not { } last
            || now - last >= LanCertSchedule.Jittered(IpRefreshPeriod, _random())
            || last > now;

        // Aynı ip + geçerli hostname + periyot daha dolmamış: ağ çağrısı yapma
        if (_state.Hostname is not null && !ipChanged && !dueByTime)
            return false;

        try
        {
            var result = await _client.UpdateIpAsync(ip.ToString(), ct).ConfigureAwait(false);
            // A bad name is recorded as a failure but leaves the saved state untouched, so the
            // next due check retries.
            if (!LanHostnamePolicy.IsValidHostname(result.Hostname))
            {
                _status.Failure("ad_gecersiz", "Sunucu geçersiz ana makine adı döndürdü.", null);
                return true;
            }
            // The generation changes only when the name really differs, so a repeated report of
            // the same name keeps the existing certificate valid.
            if (!string.Equals(_state.Hostname, result.Hostname, StringComparison.Ordinal))
            {
                _state.Hostname = result.Hostname;
                _state.HostnameGeneration++;
            }
            _state.LastIp = ip.ToString();
            _state.LastIpPostUtc = now;
            _store.SaveState(_state);
            // Only an IP change triggers a rebind probe; a periodic re-report of the same IP does
            // not.
            if (ipChanged)
                _status.NeedProbe = true;
            _status.Success();
            _log.LogInformation("LAN IP bildirildi: {Host} -> {Ip}", result.Hostname, ip);
            return true;
        }
        catch (LanCertApiException ex)
        {
            // Errors bump ConsecutiveFailures, which EnsureCertificateCoreAsync uses for its
            // backoff when no hostname exists yet.
            _status.Failure(ex.Code, ex.Message, null);
            _log.LogWarning("LAN IP bildirilemedi ({Code}).", ex.Code);
            return true;
        }
        catch (HttpRequestException ex)
        {
            _status.Failure("ag_hatasi", "Lisans sunucusuna ulaşılamadı.", null);
            _log.LogWarning("LAN IP bildirilemedi: {Message}", ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Bir tur: gerekirse IP bildirimi, yeni CSR siparişi veya bekleyen siparişin yoklaması.
    /// Dönen süre döngünün bir sonraki gecikmesidir (düzenli aralık veya geri çekilme).
    /// </summary>
    public async Task<TimeSpan> EnsureCertificateAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await EnsureCertificateCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<TimeSpan> EnsureCertificateCoreAsync(CancellationToken ct)
    {
        // Default 6 h gives 5.4 to 6.6 h between rounds. Values below 1 are raised to 1 h.
        var regular = LanCertSchedule.Jittered(
            TimeSpan.FromHours(Math.Max(1, _o.CheckIntervalHours)), _random());

        try
        {
            // Hostname yoksa (ilk kurulum yarım kaldıysa) önce IP bildirimi
            if (_state.Hostname is null)
                await CheckIpCoreAsync(ct).ConfigureAwait(false);
            // No failure is recorded here because CheckIpCoreAsync already did so. For example, 2
            // failures give a 1 h wait, and 0 failures are treated as 1, giving 15 min.
            if (_state.Hostname is null)
                return LanCertSchedule.Backoff(Math.Max(1, _status.ConsecutiveFailures));

            var now = _now().UtcDateTime;
            var hasPending = _state.PendingOrderId is not null;
            // The certificate counts as current only if it was issued for the present hostname and
            // is outside its renewal window; a 30-day certificate renews once fewer than 10 days
            // remain.
            var upToDate = _holder.PublicHostname == _state.Hostname
                && _holder.PublicNotAfterUtc is { } notAfter
                && _holder.PublicNotBeforeUtc is { } notBefore
                && !LanCertSchedule.ShouldRenew(notBefore, notAfter, now);
            if (upToDate && !hasPending)
                return regular;

            var ip = SelectIp();
            if (ip is null)
                return Fail(null, "lan_ip_yok", "Uygun (özel ağ) LAN IP adresi bulunamadı.");

            byte[] key;
            LanCertOrder order;
            // A pending order is polled only if its key is still stored. Otherwise a fresh key and
            // CSR are ordered, and the order id in state is kept unless the server returns a new
            // one.
            if (hasPending && (key = _store.LoadPendingKey()!) != null!)
            {
                order = await _client.PollAsync(_state.PendingOrderId!, ct).ConfigureAwait(false);
            }
            else
            {
                var (newKey, csr) = LanCertMaterial.CreateKeyAndCsr(_state.Hostname);
                key = newKey;
                _store.SavePendingKey(key); // imzası gelene kadar anahtar burada yaşar
                order = await _client.RequestAsync(csr, ip.ToString(), ct).ConfigureAwait(false);
            }

            switch (order.Status)
            {
                // An "ok" reply without a chain falls through to default and is treated as a
                // failed order.
                case "ok" when !string.IsNullOrEmpty(order.ChainPem):
                    return Install(order.ChainPem!, key, regular);
                case "isleniyor":
                    // An in-progress reply is accepted only if some order id is known, so the next
                    // round has something to poll.
                    if (order.OrderId is null && _state.PendingOrderId is null)
                    {
                        return Fail(null, "gecersiz_yanit", "Sunucu sipariş kimliği döndürmedi.");
                    }
                    _state.PendingOrderId = order.OrderId ?? _state.PendingOrderId;
                    _store.SaveState(_state);
                    // Polls again in one minute; this path records neither success nor failure.
                    return TimeSpan.FromMinutes(1);
                default:
                    // Any other status discards the key and order, so the next round starts a new
                    // CSR.
                    ClearPending();
                    return Fail(null, "siparis_hatasi", order.Error ?? "Sertifika siparişi başarısız.");
            }
        }
        catch (LanCertApiException ex)
        {
            if (ex.Code is "csr_gecersiz" or "gecersiz_istek")
                ClearPending(); // anahtar/CSR uyumsuz: baştan başla
            // Other API errors keep the pending order so the next round polls it again. The
            // server's RetryAfter can lengthen the backoff.
            return Fail(ex.RetryAfter, ex.Code, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning("Sertifika isteği ağ hatası: {Message}", ex.Message);
            return Fail(null, "ag_hatasi", "Lisans sunucusuna ulaşılamadı.");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the client's own timeout is handled here; cancellation by the caller
            // propagates.
            return Fail(null, "ag_hatasi", "Lisans sunucusu zaman aşımı.");
        }
    }

    private TimeSpan Install(string chainPem, byte[] key, TimeSpan regular)
    {
        // The chain is built and installed before SavePublic, so a chain that fails either step is
        // never persisted and its key is dropped.
        if (!LanCertMaterial.TryBuild(chainPem, key, out var cert, out var chain, out var error)
            || cert is null)
        {
            ClearPending();
            return Fail(null, "zincir_gecersiz", error);
        }
        if (!_holder.TryInstall(cert, chain, _state.Hostname, out error))
        {
            // Disposed here because the holder rejected it.
            cert.Dispose();
            ClearPending();
            return Fail(null, "zincir_gecersiz", error);
        }

        _store.SavePublic(chainPem, key); // kaydetmeden önce doğrulandı
        ClearPending();
        _status.Success();
        // A newly installed certificate is probed for DNS rebinding on the next round.
        _status.NeedProbe = true;
        _log.LogInformation(
            "Genel LAN sertifikası kuruldu: {Host}, bitiş {NotAfter:O}",
            _state.Hostname, _holder.PublicNotAfterUtc);
        return regular;
    }

    private void ClearPending()
    {
        // State is saved only when an order id was actually cleared, avoiding needless writes.
        _store.ClearPendingKey();
        if (_state.PendingOrderId is not null)
        {
            _state.PendingOrderId = null;
            _store.SaveState(_state);
        }
    }

    private TimeSpan Fail(
        TimeSpan? retryAfter,
        string code = "bekleniyor",
        string message = "Ana makine adı henüz atanmadı.")
    {
        // The count is not incremented yet, so the first failure (0 failures before it) gets 15
        // min; a server RetryAfter of 2 h would override that. Failure then increments the count.
        var delay = LanCertSchedule.Backoff(_status.ConsecutiveFailures + 1, retryAfter);
        _status.Failure(code, message, _now().UtcDateTime + delay);
        _log.LogWarning("LAN sertifikası alınamadı ({Code}); {Delay} sonra yeniden denenecek.", code, delay);
        return delay;
    }

    /// <summary>
    /// Akıl sağlığı: hostname LAN IP'sine çözülüyor mu (DNS-rebind istisnası). Sonuç
    /// <see cref="CertHolder.PublicSuspended"/> ve <see cref="LanCertStatus.RebindSuspected"/>'a yazılır.
    /// </summary>
    public async Task ProbeRebindAsync(CancellationToken ct)
    {
        // Without a hostname or IP nothing is probed and the earlier rebind flags stay as they
        // were.
        if (_state.Hostname is null)
            return;
        var ip = SelectIp();
        if (ip is null)
            return;

        var (ok, reason) = await _probe.CheckAsync(_state.Hostname, ip, ct).ConfigureAwait(false);
        // A failed probe suspends the public certificate in the holder and raises the dashboard
        // warning; a later success clears both.
        _status.SetRebind(!ok);
        _holder.PublicSuspended = !ok;
        _status.NeedProbe = !ok; // başarısızsa sonraki turda yeniden yoklanır
        if (!ok)
        {
            _log.LogWarning(
                "DNS-rebind şüphesi ({Reason}): {Host} bu makinede {Ip} adresine çözülmüyor.",
                reason, _state.Hostname, ip);
        }
    }
}
