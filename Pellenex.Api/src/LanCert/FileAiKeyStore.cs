using System.Text;

namespace Pellenex.Api.LanCert;

/// <summary>
/// AI servis anahtarı deposu; <see cref="FileLicenseKeyStore"/> üzerinde ayrı entropi ve ayrı dosya ile.
/// </summary>
public sealed class FileAiKeyStore(string? path = null) : Pellenex.Application.Services.Ai.IAiKeyStore
{
    /// <summary>
    /// This differs from FileLicenseRequestStore's entropy, so each store has its own value as well
    /// as its own file.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pellenex.AiKey.v1|Anthropic");

    /// <summary>
    /// With no path given, the file is CommonApplicationData/Pellenex/ai-key.dat.
    /// </summary>
    private readonly FileLicenseKeyStore _file = new(
        path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pellenex", "ai-key.dat"),
        Entropy);

    public void Save(string key) => _file.Save(key);

    public string? Load() => _file.Load();

    public void Delete() => _file.Delete();
}
