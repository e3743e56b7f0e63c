namespace Pellenex.Api.RemoteAccess;

/// <summary>Kalıcı ağ ayarları dosyası.</summary>
public interface INetworkSettingsStore
{
    NetworkSettings Read();
    void Write(bool lanCertEnabled, bool remoteAccessEnabled);
}

/// <summary>Alınmış tünelin şifreli kaydı.</summary>
public interface IRemoteAccessStore
{
    RemoteTunnelGrant? Load();
    void Save(RemoteTunnelGrant grant);
    void Clear();
}

/// <summary>Lisans sunucusundan geçici tünel alır ve bırakır.</summary>
public interface IRemoteTunnelClient
{
    Task<RemoteTunnelGrant> ClaimAsync(CancellationToken ct);
    Task ReleaseAsync(CancellationToken ct);
}

/// <summary>Tünel sürecini çalıştırır: çıktı satırlarını iletir, süreç bitince çıkış kodunu döner; iptalde süreç durdurulur.</summary>
public interface ITunnelProcessLauncher
{
    Task<int> RunAsync(string path, IReadOnlyList<string> arguments, string token, Action<string> onOutput, CancellationToken ct);
}
