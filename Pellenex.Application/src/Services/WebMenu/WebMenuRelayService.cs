/*
 * Bridges guest requests from a cloud web menu to the local table-order and waiter-call services,
 * one pass per call to RunOnceAsync. A pass reads the local settings, pulls the cloud queue, and
 * handles each queued request against a local table session. It then checks still-open requests
 * against local order and kitchen-ticket state and collects the status changes. All changes from
 * the pass go back to the cloud in a single write. Retry counts for failing queued requests are
 * kept in a static dictionary, so they last across passes.
 */
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Application.Services.Realtime;
using Pellenex.Domain.Kitchen;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>Web menü aktarım köprüsü. Her döngüde bir kez çağrılır (<see cref="RunOnceAsync"/>):
/// 1) kuyruğu çeker ve her isteği <b>yerel</b> masa oturumuna bağlar
/// (<see cref="QrGuestOrderService.OpenRelaySessionAsync"/>); siparişi otomatik ONAYLAMAZ — istek
/// yerel onay döngüsüne düşer (<see cref="QrGuestOrderService.SubmitAsync"/>);
/// 2) açık istekleri yerel duruma göre yoklar (pending→accepted/rejected; accepted ⇒ tüm mutfak fişleri
/// teslim edilince <c>ready</c>).</summary>
public sealed class WebMenuRelayService
{
    /// <summary>Aynı geçici hata için bu kadar denemeden sonra kalıcı ret yanıtı verilir.</summary>
    public const int MaxAttempts = 3;

    /// <summary>
    /// These texts go back to the guest as rejection reasons. Failed covers unknown request kinds
    /// and requests whose retries have run out.
    /// </summary>
    public const string OrdersClosed = "Masadan sipariş şu an kapalı. Lütfen garsonunuza iletin.";
    public const string CallsClosed = "Garson çağırma şu an kapalı. Lütfen garsonunuza iletin.";
    public const string Failed = "İsteğiniz işlenemedi. Lütfen garsonunuza iletin.";

    /// <summary>
    /// The dictionary is static, so counts are shared by every instance in the process. It maps a
    /// queued request's Ref to its consecutive failures.
    /// </summary>
    private static readonly Dictionary<Guid, int> Attempts = new();

    private readonly IUnitOfWork _uow;
    private readonly IWebMenuSettingsRepository _settings;
    private readonly IWebMenuRelayClient _client;
    private readonly QrGuestOrderService _orders;
    private readonly TableCallGuestService _calls;
    private readonly IQrOrderRepository _orderRepo;
    private readonly IKitchenTicketRepository _tickets;
    private readonly ILogger<WebMenuRelayService> _log;

    public WebMenuRelayService(
        IUnitOfWork uow,
        IWebMenuSettingsRepository settings,
        IWebMenuRelayClient client,
        QrGuestOrderService orders,
        TableCallGuestService calls,
        IQrOrderRepository orderRepo,
        IKitchenTicketRepository tickets,
        ILogger<WebMenuRelayService> log)
    {
        _uow = uow;
        _settings = settings;
        _client = client;
        _orders = orders;
        _calls = calls;
        _orderRepo = orderRepo;
        _tickets = tickets;
        _log = log;
    }

    /// <summary>Yalnız bu salonun <b>en son yayımladığı</b> adresinde ve en az bir masa
    /// kanalı açıkken etkindir.</summary>
    public static bool IsActive(WebMenuSettingsRow row) =>
        row is not null && row.Enabled
        && row.Slug is not null && row.LastPublishedSlug is not null
        && row.LastPublishedSlug == row.Slug
        && (row.GuestOrdersEnabled || row.GuestCallsEnabled);

    /// <summary>
    /// Queued requests are handled before open ones, and nothing is written until both loops
    /// finish, so each pass sends at most one status batch.
    /// </summary>
    public async Task<WebMenuRelayCycleResult> RunOnceAsync(CancellationToken ct)
    {
        // Settings are read inside a transaction that is always rolled back by ReadAsync.
        WebMenuSettingsRow row = await ReadAsync(c => _settings.GetAsync(c), ct).ConfigureAwait(false);
        // When the settings are inactive or the client has no credential, the pass returns at once
        // and never contacts the cloud.
        if (!IsActive(row) || !_client.HasCredential)
        {
            return new WebMenuRelayCycleResult(false, 0, false, null);
        }

        RelayPull pull;
        try
        {
            pull = await _client.PullAsync(ct).ConfigureAwait(false);
        }
        catch (WebMenuCloudException ex)
        {
            _log.LogDebug("Web menü aktarım yoklaması başarısız: {Code} ({Http}).", ex.Code, ex.Http);
            // This flags the failure as transport-level. For example, HTTP 503, 0, 408 or 429 give
            // true, while 404 gives false.
            bool transport = ex.Http >= 500 || ex.Http == 0 || ex.Http == 408 || ex.Http == 429;
            return new WebMenuRelayCycleResult(true, 0, transport, ex.Code);
        }

        // The cloud reports the relay as off, so the pass counts as active but has nothing to
        // process.
        if (!pull.Enabled)
        {
            return new WebMenuRelayCycleResult(true, 0, false, null);
        }

        var updates = new List<RelayStatus>();

        foreach (RelayQueued q in pull.Queued)
        {
            RelayStatus? status;
            try
            {
                status = await HandleQueuedAsync(q, row, ct).ConfigureAwait(false);
                // A success clears the request's count, so earlier failures do not carry over to a
                // later retry.
                Attempts.Remove(q.Ref);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // For example, a first failure stores 1 and a second stores 2, and both skip the
                // request. A third reaches MaxAttempts (3), which drops the count and rejects the
                // request with Failed.
                int attempts = Attempts.GetValueOrDefault(q.Ref, 0) + 1;
                Attempts[q.Ref] = attempts;
                _log.LogWarning(ex, "Web menü isteği işlenemedi (deneme {Attempt}).", attempts);
                if (attempts < MaxAttempts)
                {
                    continue; // bu döngüde yazılmaz; sonraki döngü yeniden dener
                }
                Attempts.Remove(q.Ref);
                status = new RelayStatus(q.Ref, "rejected", Failed);
            }

            if (status is not null)
            {
                updates.Add(status);
            }
        }

        // A failing open request is only logged. It stays open in the cloud and is checked again
        // on the next pass.
        foreach (RelayOpen o in pull.Open)
        {
            try
            {
                RelayStatus? status = await CheckOpenAsync(o, ct).ConfigureAwait(false);
                if (status is not null)
                {
                    updates.Add(status);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug(ex, "Web menü açık istek durumu okunamadı.");
            }
        }

        // Once there are more than 500 entries, every retry count is reset, including counts for
        // requests still failing.
        if (Attempts.Count > 500)
        {
            Attempts.Clear(); // sınırsız büyüme yok
        }

        // With no changes, the status write is skipped entirely.
        if (updates.Count == 0)
        {
            return new WebMenuRelayCycleResult(true, 0, false, null);
        }

        try
        {
            await _client.WriteStatusAsync(updates, ct).ConfigureAwait(false);
        }
        catch (WebMenuCloudException ex)
        {
            // The write failed, so these updates were not stored. Because they are rebuilt from
            // the queue and local state, a later pass can produce them again.
            return new WebMenuRelayCycleResult(true, updates.Count, true, ex.Code);
        }

        return new WebMenuRelayCycleResult(true, updates.Count, false, null);
    }

    /// <summary>
    /// Turns one queued request into the status to send back. Rejections for closed channels or
    /// unknown kinds happen before any session is opened.
    /// </summary>
    private async Task<RelayStatus?> HandleQueuedAsync(RelayQueued q, WebMenuSettingsRow settings, CancellationToken ct)
    {
        // The guarded cases must come before the plain "order" and "call" labels. Otherwise a
        // closed channel would fall through to the break.
        switch (q.Kind)
        {
            case "order" when !settings.GuestOrdersEnabled:
                return new RelayStatus(q.Ref, "rejected", OrdersClosed);
            case "call" when !settings.GuestCallsEnabled:
                return new RelayStatus(q.Ref, "rejected", CallsClosed);
            case "order":
            case "call":
                break;
            default:
                return new RelayStatus(q.Ref, "rejected", Failed);
        }

        // The request is bound to a local table session using its digest and session key. Any
        // result other than Opened rejects it with that result's message.
        QrSessionOpenResult open = await _orders.OpenRelaySessionAsync(q.Digest, q.SessionKey, ct).ConfigureAwait(false);
        if (open.Status != QrSessionOpenStatus.Opened)
        {
            return new RelayStatus(q.Ref, "rejected", open.Message);
        }

        if (q.Kind == "call")
        {
            Shared.Results.Result<GuestCallResult> call = await _calls.RequestAsync(q.SessionKey, q.CallKind!, ct).ConfigureAwait(false);
            if (call.IsSuccess)
            {
                return new RelayStatus(q.Ref, "accepted", call.Value.Message);
            }
            // A rate-limited call still reports accepted, because an earlier call for this session
            // has already gone through.
            return call.Error.Code == "rate_limited"
                ? new RelayStatus(q.Ref, "accepted", "Garson çağrınız zaten iletildi. Lütfen bekleyin.")
                : new RelayStatus(q.Ref, "rejected", call.Error.Message);
        }

        // Sipariş yerel onay döngüsüne düşer; sonucu buradan işlenir.
        var lines = (q.Lines ?? Array.Empty<RelayLine>())
            .Select(l => new QrOrderLineInput(l.ProductId, l.OptionIds, l.Quantity, l.Note)).ToList();
        // The submit does not approve the order. The returned status is normally pending until
        // local staff act, but it is mapped as-is.
        Shared.Results.Result<QrGuestRequestView> submitted =
            await _orders.SubmitAsync(q.SessionKey, new QrOrderSubmitInput(q.RequestId, lines), ct).ConfigureAwait(false);

        if (submitted.IsFailure)
        {
            return new RelayStatus(q.Ref, "rejected", submitted.Error.Message);
        }
        // A rejection reason is sent only when the local status is Rejected.
        return new RelayStatus(
            q.Ref,
            ToWire(submitted.Value.Status),
            submitted.Value.Status == "Rejected" ? submitted.Value.RejectReason : null);
    }

    /// <summary>
    /// Compares an open request's local state with the status the cloud last holds. It returns null
    /// when the request cannot be found or nothing changed.
    /// </summary>
    private async Task<RelayStatus?> CheckOpenAsync(RelayOpen o, CancellationToken ct)
    {
        (string? wire, string? rejectReason) = await ReadAsync(async c =>
        {
            Guid? saleId = null;
            // The session is found by the hash of its key, not by the raw key.
            var session = await _orderRepo.FindSessionByHashAnyAsync(QrMenuTokenCodec.Hash(o.SessionKey), c).ConfigureAwait(false);
            if (session is null)
            {
                return ((string?)null, (string?)null);
            }
            var request = await _orderRepo.FindBySessionRequestIdAsync(session.Id, o.RequestId, c).ConfigureAwait(false);
            if (request is null)
            {
                return ((string?)null, (string?)null);
            }
            string current = request.Status;
            if (current == "Accepted" && request.SaleId is null)
            {
                current = "Pending"; // yarı-bitmiş onay: müşteri "hazırlanıyor" görmesin
            }
            if (current == "Accepted" && request.SaleId is { } sale)
            {
                saleId = sale;
            }
            // Readiness is checked only for an accepted request tied to a sale. In every other
            // case the mapped status is reported as is.
            bool ready = saleId is { } s && await IsReadyAsync(s, request.Id, c).ConfigureAwait(false);
            return ready ? ("ready", null) : (ToWire(current), current == "Rejected" ? request.RejectReason : null);
        }, ct).ConfigureAwait(false);

        // For example, if the cloud holds "pending" and the local request is Accepted with a sale
        // but its tickets are not all delivered, the wire value "accepted" differs and an update
        // is produced. A second pass then finds them equal and sends nothing.
        return wire is null || wire == o.Status ? null : new RelayStatus(o.Ref, wire, rejectReason);
    }

    /// <summary>O istekten doğan, iptal edilmemiş <b>tüm</b> fişler teslim edilmiş
    /// mi?</summary>
    private async Task<bool> IsReadyAsync(Guid saleId, Guid qrRequestId, CancellationToken ct)
    {
        // Only tickets appended for this request count, and cancelled ones are ignored. For
        // example, Delivered plus Cancelled counts as ready, while all-Cancelled or no tickets
        // counts as not ready.
        var tickets = (await _tickets.ListBySaleAsync(saleId, ct).ConfigureAwait(false))
            .Where(t => t.AppendRequestId == qrRequestId && t.Status != KitchenTicketStatus.Cancelled)
            .ToList();
        return tickets.Count > 0 && tickets.All(t => t.Status == KitchenTicketStatus.Delivered);
    }

    /// <summary>
    /// Any local status not listed here, including Pending, maps to "pending".
    /// </summary>
    private static string ToWire(string status) => status switch
    {
        "Accepted" => "accepted",
        "Rejected" => "rejected",
        "Expired" => "expired",
        _ => "pending",
    };

    /// <summary>
    /// Runs read-only work in a ReadCommitted transaction. The transaction is always rolled back,
    /// so nothing is committed.
    /// </summary>
    private async Task<T> ReadAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            return await work(ct).ConfigureAwait(false);
        }
        finally
        {
            // The rollback uses CancellationToken.None so the transaction is still released when
            // ct has been cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Anahtarın SHA-256 özeti (hex, küçük harf).</summary>
    public static string DigestOf(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
