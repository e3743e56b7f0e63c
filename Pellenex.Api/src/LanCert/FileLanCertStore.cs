using System.Text;
using System.Text.Json;

namespace Pellenex.Api.LanCert;

/// <summary>
/// LAN sertifika deposu (varsayılan CommonApplicationData/Pellenex/lan-cert). Durum ve zincir düz dosyadır;
/// özel anahtarlar <see cref="FileLicenseKeyStore"/> ile (DPAPI + ACL) saklanır. İlk okumada sunucu kimliği üretilip kaydedilir.
/// </summary>
public sealed class FileLanCertStore : ILanCertStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pellenex.LanCert.v1|Raltetra");
    private readonly string _dir;
    private readonly FileLicenseKeyStore _publicKey;
    private readonly FileLicenseKeyStore _pendingKey;

    public FileLanCertStore(string? directory = null)
    {
        _dir = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "lan-cert");
        _publicKey = new FileLicenseKeyStore(Path.Combine(_dir, "public.key"), Entropy);
        _pendingKey = new FileLicenseKeyStore(Path.Combine(_dir, "pending.key"), Entropy);
    }

    private string StatePath => Path.Combine(_dir, "state.json");
    private string ChainPath => Path.Combine(_dir, "public.pem");

    public LanState LoadState()
    {
        if (File.Exists(StatePath) && JsonSerializer.Deserialize<LanState>(File.ReadAllText(StatePath)) is { ServerId: not null } state)
            return state;
        var created = new LanState { ServerId = Guid.NewGuid().ToString("N") };
        SaveState(created);
        return created;
    }

    public void SaveState(LanState state) => Write(StatePath, JsonSerializer.Serialize(state));

    public (string ChainPem, byte[] Key)? LoadPublic() =>
        File.Exists(ChainPath) && _publicKey.Load() is { } key
            ? (File.ReadAllText(ChainPath), Convert.FromBase64String(key))
            : null;

    public void SavePublic(string chainPem, byte[] key)
    {
        _publicKey.Save(Convert.ToBase64String(key));
        Write(ChainPath, chainPem);
    }

    public byte[]? LoadPendingKey() => _pendingKey.Load() is { } key ? Convert.FromBase64String(key) : null;

    public void SavePendingKey(byte[] key) => _pendingKey.Save(Convert.ToBase64String(key));

    public void ClearPendingKey() => _pendingKey.Delete();

    private void Write(string path, string content)
    {
        Directory.CreateDirectory(_dir);
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tmp, content);
        File.Move(tmp, path, overwrite: true);
    }
}
