using Pellenex.Application.Abstractions.Sync;

namespace Pellenex.Api.Endpoints;

/// <summary>
/// Sync kimlik doğrulaması: şubeye özel anahtar veya paylaşımlı anahtar (<c>Sync:AllowSharedApiKey</c>
/// açıkken). Şubeye özel yolda şube kimliği gövdeden DEĞİL başlıktan (<c>X-Branch-Id</c>) gelir.
/// Her ret aynı şekildedir (null).
/// </summary>
internal static class SyncBranchAuth
{
    /// <summary>Şube kimlik başlığı (GUID).</summary>
    public const string BranchIdHeader = "X-Branch-Id";

    /// <summary>Şubeye özel anahtar başlığı.</summary>
    public const string BranchKeyHeader = "X-Branch-Key";

    /// <param name="http">Gelen HTTP bağlamı (başlıklar).</param>
    /// <param name="cfg">Ayarlar (paylaşımlı anahtar bayrağı + global anahtar).</param>
    /// <param name="creds">Şubeye özel anahtar deposu (yalnız BranchKey başlığı varsa dokunulur).</param>
    /// <param name="ct">İptal.</param>
    /// <returns>Yetkili çağıran; anahtar mekanizması hiç tanımsız veya anahtar yanlışsa null.</returns>
    public static async Task<SyncCaller?> AuthenticateAsync(
        HttpContext http, IConfiguration cfg, ISyncBranchCredentialStore creds, CancellationToken ct)
    {
        // Şube anahtarı başlığı varsa yalnız şubeye özel yol denenir; paylaşımlı anahtara düşülmez
        var branchKey = http.Request.Headers[BranchKeyHeader].ToString();
        // The X-Branch-Key header alone picks the path. A wrong branch key returns null and never
        // falls back to the shared key.
        if (!string.IsNullOrEmpty(branchKey)) // paylaşımlı-anahtar çağrıları bu aramayı yapmaz
        {
            var header = http.Request.Headers[BranchIdHeader].ToString();
            // If X-Branch-Id is missing or not a GUID, the credential store is not called.
            if (Guid.TryParse(header, out var branchId)
                && await creds.VerifyAsync(branchId, branchKey, ct).ConfigureAwait(false))
                return new SyncCaller(branchId);
            return null;
        }

        // When the shared-key flag is off, a correct X-Api-Key is still rejected.
        var shared = cfg.GetValue("Sync:AllowSharedApiKey", false);
        return shared && SyncEndpoints.ValidApiKey(http, cfg)
            ? new SyncCaller(null) // paylaşımlı anahtar: doğrulanmış şube yok
            : null;
    }
}

/// <summary>
/// Doğrulanmış çağıran. Gelen zarfların <see cref="SyncEnvelope.BranchId"/> değeri çağıranın
/// şubesiyle üzerine yazılır — çağıran başka bir şube kimliği beyan edemez.
/// </summary>
/// <param name="BranchId">Doğrulanan şube (paylaşımlı anahtarda null).</param>
internal sealed record SyncCaller(Guid? BranchId)
{
    /// <summary>Zarf listesine çağıranın şubesini işler.</summary>
    /// <param name="envelopes">Gelen anlık görüntüler.</param>
    /// <returns>Yeni liste (giriş dokunulmaz — değer semantiği).</returns>
    public List<SyncEnvelope> Stamp(IEnumerable<SyncEnvelope> envelopes) =>
        envelopes.Select(e => e with { BranchId = BranchId }).ToList();
}
