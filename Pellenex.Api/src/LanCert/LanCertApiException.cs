using System.ComponentModel.DataAnnotations;

namespace Pellenex.Api.LanCert;

/// <summary>Lisans portalı API hatası: sunucunun hata kodu, HTTP durum kodu ve varsa Retry-After başlığından okunan bekleme süresi.</summary>
public sealed class LanCertApiException : Exception
{
    public LanCertApiException(string code, string message, int http, TimeSpan? retryAfter = null)
        : base(message)
    {
        Code = code;
        Http = http;
        RetryAfter = retryAfter;
    }
    public string Code { get; }
    public int Http { get; }
    public TimeSpan? RetryAfter { get; }
    /// <summary>
    /// Only these codes count as permanent. Any other code, including the default sunucu, is not
    /// permanent.
    /// </summary>
    public bool IsPermanent =>
        Code is "ozellik_yok" or "lisans_pasif" or "yetkisiz" or "csr_gecersiz" or "ip_gecersiz";
}
