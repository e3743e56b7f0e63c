/*
 * Persists one pending license request as JSON through FileLicenseKeyStore, using its own file and
 * entropy. It reads the request back only when the content parses and its fields have the expected
 * lengths.
 */
using System.Text;
using System.Text.Json;
using Pellenex.Application.Abstractions;

namespace Pellenex.Api.LanCert;

/// <summary>
/// Bekleyen lisans talebinin dosya deposu; <see cref="FileLicenseKeyStore"/> üzerinde JSON olarak saklanır.
/// </summary>
public sealed class FileLicenseRequestStore(string? path = null) : ILicenseRequestStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pellenex.LicenseRequest.v1|Raltetra");

    private readonly FileLicenseKeyStore _file = new(
        path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Pellenex", "license-request.dat"),
        Entropy);

    public void Save(StoredLicenseRequest request)
        => _file.Save(JsonSerializer.Serialize(request));

    public StoredLicenseRequest? Load()
    {
        var content = _file.Load();
        if (content is null)
        {
            return null;
        }
        try
        {
            // Returns null rather than throwing for unparsable JSON, a literal null, a Secret that
            // is not 64 characters long, or a MachineId that is not 32 characters long.
            var loaded = JsonSerializer.Deserialize<StoredLicenseRequest>(content);
            // Bozuk alanlı dosya yok sayılır.
            return loaded is { Secret.Length: 64, MachineId.Length: 32 } ? loaded : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Clear() => _file.Delete();
}
