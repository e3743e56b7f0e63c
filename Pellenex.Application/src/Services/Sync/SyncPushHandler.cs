using Pellenex.Application.Abstractions.Sync;

namespace Pellenex.Application.Services.Sync;

/// <summary>Senkron yükleme yanıtı: alınan, yazılan, uygulanan sayıları ve
/// başarısız / reddedilen / tekrar denenecek mesaj kimlikleri.</summary>
public sealed record SyncPushResponse(
    int Received,
    int Written,
    int Applied,
    IReadOnlyCollection<Guid> FailedIds,
    IReadOnlyCollection<Guid> RejectedIds,
    IReadOnlyCollection<Guid> RetryIds);

/// <summary>
/// Senkron yüklemenin sunucu tarafı tek girişi: gelen zarfları inbox'a yazar,
/// bekleyen inbox'ı <see cref="SyncDirection.UploadOnly"/> yönünde uygular ve
/// zarfları <see cref="ISyncStore.ClassifyInboxAsync"/> ile sınıflandırır.
/// </summary>
public static class SyncPushHandler
{
    /// <summary>Inbox'a yaz + UploadOnly uygula + tüm zarf message_id'lerini sınıflandır.</summary>
    public static async Task<SyncPushResponse> HandleAsync(
        ISyncStore store,
        IReadOnlyList<SyncEnvelope> envelopes,
        SyncApplyPolicy policy,
        CancellationToken ct = default)
    {
        // Writing first puts this batch in the pending inbox before the apply step runs.
        var written = await store.WriteInboxAsync(envelopes, ct).ConfigureAwait(false);
        var applied = await store.ApplyPendingInboxAsync(SyncDirection.UploadOnly, policy, ct).ConfigureAwait(false);
        // Classification runs after apply so it reflects this call's outcomes, and it covers every
        // submitted message id.
        var classified = await store
            .ClassifyInboxAsync(envelopes.Select(e => e.MessageId).ToList(), ct)
            .ConfigureAwait(false);

        // FailedIds = RejectedIds ∪ RetryIds; kalıcı red ile tekrar denenebilir ayrımı için alanlar ayrı.
        var failedIds = classified.RejectedIds.Concat(classified.RetryIds).Distinct().ToList();
        // Received counts every submitted envelope, whatever Written reports; Distinct keeps an id
        // that is in both sets listed once in failedIds.
        return new SyncPushResponse(envelopes.Count, written, applied,
            failedIds, classified.RejectedIds.ToList(), classified.RetryIds.ToList());
    }
}
