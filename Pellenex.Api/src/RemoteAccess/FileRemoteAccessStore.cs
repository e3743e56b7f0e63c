using System.Text;
using System.Text.Json;
using Pellenex.Api.LanCert;

namespace Pellenex.Api.RemoteAccess;

/// <summary>
/// Tünel token'ını ve hostname'i şifreli dosyada tutar; lisans anahtarı deposuyla aynı mekanizma.
/// </summary>
public sealed class FileRemoteAccessStore : IRemoteAccessStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pellenex.RemoteAccess.v1|Raltetra");
    private readonly FileLicenseKeyStore _inner;

    public FileRemoteAccessStore(string? path = null)
    {
        // With no path given, the file is remote-access.dat under the common application data
        // folder, in a Pellenex subfolder.
        _inner = new FileLicenseKeyStore(path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pellenex", "remote-access.dat"), Entropy);
    }

    public RemoteTunnelGrant? Load()
    {
        string? json = _inner.Load();
        if (json is null) return null;
        try
        {
            RemoteTunnelGrant? grant = JsonSerializer.Deserialize<RemoteTunnelGrant>(json);
            // A grant that fails IsValid is treated the same as a missing file.
            return grant is { IsValid: true } ? grant : null;
        }
        catch (JsonException)
        {
            return null; // Bozuklukta ayakta kalır; boot'u düşürmez
        }
    }

    public void Save(RemoteTunnelGrant grant) =>
        _inner.Save(JsonSerializer.Serialize(grant));

    public void Clear() => _inner.Delete();
}
