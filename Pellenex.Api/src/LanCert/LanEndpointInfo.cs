using Microsoft.Extensions.Options;

namespace Pellenex.Api.LanCert;

/// <summary>Cihazlara bildirilen LAN uç noktası: atanmış ana makine adı, sürümü, TLS modu ve sunucu kimliği; LAN sertifikası kapalıyken boş.</summary>
public sealed class LanEndpointInfo(IOptions<LanCertOptions> options, CertHolder holder, IServiceProvider services)
{
    private LanState? State => Enabled ? services.GetService<LanCertManager>()?.State : null;

    public bool Enabled => options.Value.Enabled;

    public string? Hostname => State?.Hostname;

    public int HostnameGeneration => State?.HostnameGeneration ?? 0;

    public string? ServerId => State?.ServerId;

    public string? TlsMode => Enabled ? (holder.Mode == LanCert.TlsMode.Public ? "public" : "selfsigned") : null;
}
