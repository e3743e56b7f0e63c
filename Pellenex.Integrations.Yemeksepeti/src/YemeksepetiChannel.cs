/*
 * Connects Yemeksepeti to the shared platform pipeline through a relay service. Polling reads a
 * page of relay events after the branch's stored sequence cursor. Order events become stored
 * orders, and other events become status or cancel updates on orders already stored. After that
 * the cursor is saved and the relay is acknowledged. Accept, reject and cancel commands are queued
 * on the relay and tracked later by command id, while availability changes are sent directly. Each
 * database write runs in its own short ReadCommitted transaction through InTxAsync, which commits
 * on success and rolls back on any exception.
 */
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Platform.Orders;
using Pellenex.Integrations.Platform.Persistence;
using Pellenex.Integrations.Yemeksepeti.Orders;
using Pellenex.Integrations.Yemeksepeti.Persistence;
using Pellenex.Integrations.Yemeksepeti.Relay;
using Pellenex.Integrations.Yemeksepeti.Settings;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Yemeksepeti;

/// <summary>
/// Yemeksepeti kanalı (relay üzerinden). Olaylar: <c>order</c> yeni sipariş (payload = Delivery Hero siparişi),
/// <c>order.cancelled</c> platform iptali, diğer tipler platform durumu olarak yazılır.
/// accept/reject/cancel relay kuyruğuna bırakılır (202 → Posted) ve <c>/v1/commands/{id}</c> ile izlenir
/// (<c>Sent</c>, <c>Failed</c>, 404 = kayıp); müsaitlik doğrudan iletilir.
/// </summary>
public sealed class YemeksepetiChannel(
    IUnitOfWork uow,
    YemeksepetiStore settingsStore,
    PlatformStore store,
    ISecretProtector protector,
    IYemeksepetiRelayClient relay,
    IClock clock,
    ILogger<YemeksepetiChannel> logger) : IPlatformChannel
{
    public string Platform => Platforms.Yemeksepeti;
    public string DisplayName => "Yemeksepeti";
    public string PaymentMethodCode => "YEMEKSEPETI";
    public string PaymentMethodName => "Yemeksepeti Online";
    public string AcceptFailedMessage => YemeksepetiOrderService.AcceptCommandFailedMessage;

    /// <summary>
    /// Marks the clock value as UTC so that every timestamp handed to the stores carries
    /// DateTimeKind.Utc.
    /// </summary>
    private DateTime Now => DateTime.SpecifyKind(clock.UtcNow, DateTimeKind.Utc);

    public PlatformOrder? ParseOrder(string rawJson) => DeliveryHeroOrderParser.TryParse(rawJson);

    /// <summary>Ayar yoksa 20 dk; Yemeksepeti'de kurye bilgisi sipariş tipindedir.</summary>
    public async Task<ChannelBranchOptions> GetBranchOptionsAsync(Guid branchId, CancellationToken ct)
    {
        YemeksepetiSettings? s = await settingsStore.GetSettingsAsync(branchId, protector, ct);
        // A branch with no settings gets 20 minutes of preparation time, and own courier is always
        // false for this channel.
        return new ChannelBranchOptions(s?.PrepMinutes ?? 20, false);
    }

    /// <summary>Sipariş tipi verilmezse tip süzgeci uygulanmaz.</summary>
    public IReadOnlyList<RejectReason> RejectReasonsFor(string orderType, bool isTest, ChannelBranchOptions options) =>
        orderType is null ? RejectReasons.Items.Where(r => !r.TestOnly || isTest).ToList() : RejectReasons.For(orderType, isTest);

    public async Task<IReadOnlyList<ChannelBranch>> ListActiveBranchesAsync(CancellationToken ct)
    {
        List<ChannelBranch> branches = [];
        // The transaction is used only for reads and is rolled back even on success, so listing
        // branches never commits anything.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // Only enabled branches whose decrypted settings report HasConnection are returned.
            // The settings object itself becomes ChannelBranch.Settings, which PullAsync,
            // SendCommandAsync and PollCommandAsync later cast back to YemeksepetiSettings.
            foreach (Guid branchId in await settingsStore.ListEnabledBranchesAsync(ct))
                if (await settingsStore.GetSettingsAsync(branchId, protector, ct) is { HasConnection: true } s)
                    branches.Add(new ChannelBranch(s.BranchId, s));
        }
        finally
        {
            await uow.RollbackAsync();
        }
        return branches;
    }

    /// <summary>
    /// The cast throws InvalidCastException if the branch was built with some other settings type.
    /// </summary>
    public Task PullAsync(ChannelBranch branch, CancellationToken ct) => PollEventsAsync((YemeksepetiSettings)branch.Settings, ct);

    /// <summary>Relay yalnız accept/reject/cancel taşır; hazırlık/teslim bildirimi yoktur.</summary>
    public IReadOnlyList<string> CommandsFor(string fulfillmentStatus, string orderType) => [];

    /// <summary>
    /// Olayları imleçten (<see cref="YemeksepetiSettings.LastSeq"/>) sırayla işler. Bir olay
    /// <see cref="YemeksepetiSyncService.MaxEventFailures"/> kez başarısız olursa başarısız sipariş olarak kaydedilip geçilir.
    /// </summary>
    public async Task PollEventsAsync(YemeksepetiSettings s, CancellationToken ct = default)
    {
        RelayConnection conn = s.ToConnection();
        RelayResult<RelayEventPage> page = await relay.GetEventsAsync(conn, s.LastSeq, YemeksepetiSyncService.EventPageSize, ct);
        if (!page.Ok)
        {
            // On a relay error no events are processed, the cursor argument is null and the error
            // text is recorded with the poll time.
            await InTxAsync(() => settingsStore.UpdatePollStateAsync(s.BranchId, null, Now, page.Error, ct), ct);
            return;
        }

        long last = s.LastSeq;
        // Events at or below the stored cursor are dropped and the rest are sorted by Seq. For
        // example, with LastSeq 10 and a page of seqs 12, 11 and 10, the loop handles 11 and then
        // 12.
        foreach (RelayEvent e in page.Value!.Events.Where(e => e.Seq > s.LastSeq).OrderBy(e => e.Seq))
        {
            try
            {
                await ProcessEventAsync(s.BranchId, e, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures are counted per branch and sequence in their own committed transaction,
                // so the count survives the return below.
                int fails = await InTxAsync(() => settingsStore.RegisterEventFailureAsync(s.BranchId, e.Seq, Now, ct), ct);
                if (fails < YemeksepetiSyncService.MaxEventFailures)
                {
                    // Below the limit, the cursor is saved at the last event handled before this
                    // one and the run stops without an ack, so the same event is retried on the
                    // next poll.
                    await InTxAsync(() => settingsStore.UpdatePollStateAsync(s.BranchId, last, Now, ex.Message, ct), ct);
                    return;
                }
                logger.LogError(ex, "Yemeksepeti olayı {Seq} {Fails} denemede işlenemedi; atlandı.", e.Seq, fails);
                // At the limit, the event is recorded as a failed order and the loop carries on,
                // so a single bad event cannot hold back the events after it.
                await ParkAsync(s.BranchId, e, "Yemeksepeti olayı işlenemedi: " + ex.Message, ct);
            }
            // The cursor advances past both processed events and parked events.
            last = e.Seq;
        }

        // The poll state is saved with a null error even when the page held no new events.
        await InTxAsync(() => settingsStore.UpdatePollStateAsync(s.BranchId, last, Now, null, ct), ct);
        // The ack is sent only after the new cursor is committed, and only when the cursor
        // actually moved.
        if (last > s.LastSeq)
            await relay.AckAsync(conn, last, ct);
    }

    private async Task ProcessEventAsync(Guid branchId, RelayEvent e, CancellationToken ct)
    {
        PlatformOrder? order = null;
        // Only "order" events are parsed. A payload that fails to parse is parked at once and does
        // not count toward the failure limit.
        if (e.Type == "order" && (order = DeliveryHeroOrderParser.TryParse(e.PayloadJson)) is null)
        {
            await ParkAsync(branchId, e, "Yemeksepeti siparişi çözümlenemedi.", ct);
            return;
        }

        await InTxAsync(async () =>
        {
            // A parsed order is inserted only if it is new, with its payload stored in protected
            // form and a missing RemoteOrderId stored as an empty string. Any other event affects
            // only an existing order found by its token that belongs to this branch; otherwise it
            // changes nothing.
            if (order is not null)
            {
                await store.InsertOrderIfNewAsync(PlatformOrderRows.FromOrder(
                    order, Platform, branchId, e.RemoteOrderId ?? "", e.Seq, protector.Protect(e.PayloadJson), Now), Now, ct);
            }
            else if (e.OrderToken is { } token && await store.GetOrderByTokenAsync(Platform, token, ct) is { } existing
                     && existing.BranchId == branchId)
            {
                // A cancel event goes through ApplyCancelSignalAsync, and any other event type
                // string is stored as is as the platform status.
                if (e.Type == "order.cancelled")
                    await store.ApplyCancelSignalAsync(existing, "CANCELLED", Now, ct);
                else
                    await store.SetPlatformStatusAsync(existing.Id, e.Type, Now, ct);
            }
        }, ct);
    }

    /// <summary>İşlenemeyen olayı <c>failed-event:{seq}</c> anahtarıyla başarısız sipariş olarak kaydeder.</summary>
    private Task ParkAsync(Guid branchId, RelayEvent e, string message, CancellationToken ct) =>
        InTxAsync(() => store.InsertFailedOrderAsync(Platform, branchId, "failed-event:" + e.Seq, e.Seq,
            protector.Protect(e.PayloadJson), message + " Siparişi Yemeksepeti panelinden kontrol edin.", Now, ct), ct);

    public async Task<CommandSendResult> SendCommandAsync(ChannelBranch branch, ExternalCommandRow c, CancellationToken ct)
    {
        RelayConnection conn = ((YemeksepetiSettings)branch.Settings).ToConnection();
        // An availability change skips the relay queue and reports Sent as soon as the relay call
        // succeeds.
        if (c.Kind == CommandKinds.ProductAvailability)
        {
            (string remoteId, bool available) = PlatformAvailability.Parse(c.RequestJson);
            // Parse returns an empty id for bad JSON, which is reported as Permanent so the
            // command is not retried.
            if (remoteId.Length == 0)
                return new CommandSendResult(CommandOutcome.Permanent, "Müsaitlik komutunda remoteId yok.");
            RelayResult<bool> a = await relay.SetAvailabilityAsync(conn, remoteId, available, ct);
            return a.Ok ? new CommandSendResult(CommandOutcome.Sent, null) : Failed(a);
        }

        if (c.Kind is not (CommandKinds.Accept or CommandKinds.Reject or "cancel"))
            return new CommandSendResult(CommandOutcome.Permanent, "Bilinmeyen komut türü.");

        JsonObject body;
        // A request body that is invalid JSON or not a JSON object is replaced with an empty
        // object, so the commandId is still sent.
        try { body = JsonNode.Parse(c.RequestJson) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { body = new JsonObject(); }
        // Relay komutu bu kimlikle izlenir (PollCommandAsync).
        body["commandId"] = c.Id.ToString();

        RelayResult<bool> r = await relay.PostCommandAsync(conn, c.Kind, c.OrderToken, body, ct);
        // Success means the command was only queued, so the result is Posted and completion is
        // learned later through PollCommandAsync.
        return r.Ok ? new CommandSendResult(CommandOutcome.Posted, null) : Failed(r);
    }

    public async Task<CommandPollResult> PollCommandAsync(ChannelBranch branch, ExternalCommandRow command, CancellationToken ct)
    {
        // Looks up the command by command.Id, which is the same value SendCommandAsync put into
        // the body as commandId.
        RelayResult<RelayCommandState> r = await relay.GetCommandAsync(((YemeksepetiSettings)branch.Settings).ToConnection(), command.Id, ct);
        if (!r.Ok)
            return new CommandPollResult(r.StatusCode == 404 ? PollOutcome.Lost : PollOutcome.Unchanged, r.Error);

        // Only the exact strings "Sent" and "Failed" end a command, and any other status keeps it
        // pending.
        return r.Value!.Status switch
        {
            "Sent" => new CommandPollResult(PollOutcome.Sent, null),
            "Failed" => new CommandPollResult(PollOutcome.Failed, r.Value.Error),
            _ => new CommandPollResult(PollOutcome.Unchanged, null),
        };
    }

    /// <summary>
    /// Sorts a relay failure into Transient or Permanent using the relay's own IsTransient flag.
    /// </summary>
    private static CommandSendResult Failed<T>(RelayResult<T> r) =>
        new(r.IsTransient ? CommandOutcome.Transient : CommandOutcome.Permanent, r.Error);

    /// <summary>
    /// Wraps work that returns nothing so it can reuse the generic overload, returning a dummy 0.
    /// </summary>
    private Task InTxAsync(Func<Task> work, CancellationToken ct) => InTxAsync(async () => { await work(); return 0; }, ct);

    private async Task<T> InTxAsync<T>(Func<Task<T>> work, CancellationToken ct)
    {
        // Each call opens its own transaction, so ParkAsync and the failure counter commit
        // separately from the event work that failed.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            T result = await work();
            await uow.CommitAsync(ct);
            return result;
        }
        catch
        {
            // Rolls back and rethrows the original exception. The rollback is not given the token,
            // so it still runs after cancellation.
            await uow.RollbackAsync();
            throw;
        }
    }
}
