using System.Security.Cryptography;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>Result of a successful publish (what the settings page reports on the success line).</summary>
public sealed record WebMenuPublishOutcome(int ImagesUploaded, int ImagesSkipped);

/// <summary>The hash-first publish algorithm, pure over <see cref="IWebMenuCloudClient"/> + a
/// delegate that yields a missing image's bytes.</summary>
public static class WebMenuPublisher
{
    /// <summary>
    /// 1. collect the snapshot's distinct image hashes,
    /// 2. ask the cloud which of them are missing → keep only those,
    /// 3. upload each missing one (the
    ///    <paramref name="readImage"/> delegate produces the bytes; null/empty/too big/mismatched → skipped and counted),
    /// 4. publish the snapshot.
    /// Order matters: the snapshot references them, so they go first.
    /// </summary>
    public static async Task<WebMenuPublishOutcome> PublishAsync(
        IWebMenuCloudClient client,
        string snapshotJson,
        IReadOnlyList<WebMenuImageRef> images,
        Func<WebMenuImageRef, CancellationToken, Task<byte[]>> readImage,
        CancellationToken ct)
    {
        int uploaded = 0, skipped = 0;
        // Products sharing one image collapse to one hash. The first ref's ContentType is sent for
        // the upload.
        var byHash = images.GroupBy(i => i.Sha256, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // With no images, the missing-query is skipped, but the snapshot is still published.
        if (byHash.Count > 0)
        {
            var missing = await client.MissingImagesAsync(byHash.Keys.ToList(), ct).ConfigureAwait(false);
            // Distinct keeps a repeated hash in the reply from uploading twice. Hashes that were
            // not asked about are ignored below.
            foreach (var sha in missing.Distinct(StringComparer.Ordinal))
            {
                if (!byHash.TryGetValue(sha, out var image)) continue;
                var bytes = await readImage(image, ct).ConfigureAwait(false);
                // Same 400 KiB cap as WebMenuImageCache. Skipped images do not stop the publish.
                if (bytes is null or { Length: 0 } || bytes.Length > WebMenuLimits.MaxImageBytes)
                {
                    skipped++;
                    continue;
                }
                // Don't trust the id-keyed store's type/length for the bytes — verify the content hash matches what
                // the snapshot references.
                var actualSha = Convert.ToHexString(SHA256.HashData(bytes));
                // HashData yields uppercase hex while cached hashes are lowercase, so the
                // comparison ignores case.
                if (!string.Equals(actualSha, sha, StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }

                // An upload exception propagates, so the snapshot is not published in that run.
                await client.UploadImageAsync(sha, image.ContentType, bytes, ct).ConfigureAwait(false);
                uploaded++;
            }
        }

        // Runs only after every missing image was uploaded or skipped, so the snapshot goes up
        // last.
        await client.PublishAsync(snapshotJson, ct).ConfigureAwait(false);
        return new WebMenuPublishOutcome(uploaded, skipped);
    }

    /// <summary>Operator-facing text for a cloud error.</summary>
    public static string Describe(WebMenuCloudException ex) => ex.Code switch
    {
        "ad_kullanimda" => "Bu ad kullanımda; başka bir adres adı seçin.",
        "ad_gecersiz" or "ad_ayrilmis" => string.IsNullOrWhiteSpace(ex.Message) ? "Adres adı geçersiz." : ex.Message,
        "lisans_pasif" => "Lisans bu işlem için uygun değil (iptal, süresi dolmuş ya da bu bilgisayar lisansta etkin değil).",
        "kapali" => "Bu web menü Raltetra tarafından kapatıldı. Raltetra ile görüşün.",
        "yetkisiz" => "Lisans doğrulanamadı; lisans anahtarını kontrol edin.",
        "cok_istek" => "Çok sık yayın yapıldı; biraz sonra yeniden denenecek.",
        "ag" => "Raltetra'e ulaşılamadı; internet bağlantısı gelince yeniden denenecek.",
        _ => string.IsNullOrWhiteSpace(ex.Message) ? $"Raltetra hata verdi ({ex.Http})." : ex.Message,
    };
}
