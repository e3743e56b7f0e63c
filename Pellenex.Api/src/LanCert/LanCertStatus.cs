/*
 * Holds the LAN certificate's error and rebind state and turns it into a dashboard snapshot. It
 * reads CertHolder expiry data and the persisted LanState. Failure, Success and SetRebind update
 * the fields under one lock, and Snapshot reads them under the same lock, so a snapshot sees
 * consistent values. The manager reads ConsecutiveFailures to pick its backoff delay.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.LanCert;

/// <summary>
/// Dashboard durumu. Ağ bağlantısı kurmaz; anlık görüntüyü döngünün güncellediği
/// alanlardan ve <see cref="CertHolder"/> üzerinden üretir. Kilit yerel alanlar içindir;
/// döngü de aynı örneği kullanır.
/// </summary>
public sealed class LanCertStatus
{
    public bool Enabled { get; init; }

    public string? LastError { get; private set; }

    public string? LastErrorCode { get; private set; }

    public int ConsecutiveFailures { get; private set; }

    public DateTime? NextAttemptUtc { get; private set; }

    public bool RebindSuspected { get; private set; }

    /// <summary>Döngü bir sonraki turda DNS-rebind yoklaması yapsın (IP değişti / cert yeni)</summary>
    public bool NeedProbe { get; set; }

    public void Failure(string code, string message, DateTime? nextUtc)
    {
        lock (_gate)
        {
            // This count drives LanCertSchedule.Backoff in the manager: 1 failure gives 15 min,
            // and 4 or more give 24 h.
            ConsecutiveFailures++;
            LastErrorCode = code;
            LastError = message;
            NextAttemptUtc = nextUtc;
        }
    }

    public void Success()
    {
        lock (_gate)
        {
            // Resetting the count returns the backoff to its first step.
            ConsecutiveFailures = 0;
            LastError = null;
            LastErrorCode = null;
            NextAttemptUtc = null;
        }
    }

    public void SetRebind(bool suspected)
    {
        lock (_gate)
            RebindSuspected = suspected;
    }

    public LanCertStatusDto Snapshot(CertHolder holder, LanState state, DateTime nowUtc)
    {
        var warnings = new List<LanCertWarning>();

        lock (_gate)
        {
            if (RebindSuspected)
            {
                warnings.Add(new LanCertWarning("rebind_suspected",
                    "Yönlendirici genel DNS'te özel IP yanıtlarını engelliyor olabilir. " +
                    "Yönlendiricide 'lan.vendor.example' için DNS-rebind istisnası ekleyin " +
                    "ya da Garson'u IP ile (kendinden imzalı) kullanın."));
            }

            if (holder.PublicNotAfterUtc is { } notAfter
                && holder.PublicNotBeforeUtc is { } notBefore)
            {
                // An expired certificate gets only the expiry warning, never the renewal warning
                // as well.
                if (nowUtc >= notAfter)
                {
                    warnings.Add(new LanCertWarning("cert_expired",
                        "Güvenli bağlantı sertifikasının süresi doldu; kendinden imzalı sertifikaya dönüldü."));
                }
                else if (ConsecutiveFailures > 0
                    && LanCertSchedule.ShouldWarn(notBefore, notAfter, nowUtc))
                {
                    warnings.Add(new LanCertWarning("renewal_failing",
                        "Güvenli bağlantı sertifikası yenilenemiyor; " +
                        "süresi dolmadan internet bağlantısını ve lisansı kontrol edin."));
                }
            }

            // These error codes mean the license itself blocks the feature, so the server's
            // message is shown to the user.
            if (LastErrorCode is "ozellik_yok" or "lisans_pasif" or "yetkisiz" or "yapilandirma")
            {
                warnings.Add(new LanCertWarning("license_unavailable",
                    "Güvenli bağlantı özelliği bu lisansla kullanılamıyor: " + LastError));
            }

            return new LanCertStatusDto(
                Enabled,
                holder.Mode == TlsMode.Public ? "public" : "selfsigned",
                state.Hostname,
                holder.PublicNotAfterUtc,
                state.LastIp,
                RebindSuspected,
                LastError,
                NextAttemptUtc,
                warnings);
        }
    }

    private readonly object _gate = new();
}
