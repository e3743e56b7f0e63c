/*
 * Runs one sync pass for a single platform channel. It pulls orders per branch, applies platform
 * cancellations to local sales, and turns local fulfillment progress into queued commands. It then
 * sends or polls those commands and the availability updates, and finally expires and purges old
 * data. Each step runs inside Guard, so a failure in one step or branch is logged and the pass
 * moves on, while cancellation ends the pass. Reads use short transactions that are rolled back,
 * and each write or send result commits in its own transaction, so results already saved survive a
 * later failure.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Services.Sales;
using Pellenex.Integrations.Platform.Persistence;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Platform.Orders;

/// <summary>
/// The continuous, platform-agnostic fulfillment sync: reconciles open accepted
/// orders against the local sales and drains the durable command
/// queue. One instance serves every registered <see cref="IPlatformChannel"/>,
/// so a platform is added by registration rather than by forking this logic.
/// </summary>
public class PlatformSyncService
{
    public static readonly TimeSpan RawBodyRetention = TimeSpan.FromDays(7);
    /// <summary>Grace period past an order's expiry before it is expired.</summary>
    public static readonly TimeSpan ExpiryGrace = TimeSpan.FromMinutes(10);
    /// <summary>Retention passed to the raw-body purge for accepted orders
    /// that never closed.</summary>
    public static readonly TimeSpan UnclosedOrderRetention = TimeSpan.FromDays(30);

    /// <summary>
    /// Shared unit of work: each method here begins a transaction and ends it with a commit or
    /// rollback before it begins the next, so this class never has two transactions open at once.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly PlatformStore _store;
    private readonly IClock _clock;
    private readonly SaleOrderService _saleOrders;
    private readonly IPlatformChannel _channel;
    private readonly ILogger _logger;

    /// <summary>
    /// Recorded when a platform cancel arrives for a sale that already collected payment.
    /// </summary>
    public const string PaidCancelWarning =
        "Platform siparişi iptal etti ancak tahsilat alınmış; otomatik iade yapılmadı. İade ve mutabakatı elle yapın.";

    /// <summary>
    /// Saved with the cancel when CancelByPlatformAsync fails with the conflict error code; the
    /// sale itself is left unchanged.
    /// </summary>
    public const string ClosedCancelWarning =
        "Platform siparişi iptal etti ancak sipariş zaten kapanmıştı; satış değiştirilmedi.";

    public PlatformSyncService(
        IUnitOfWork uow, PlatformStore store, IClock clock,
        SaleOrderService saleOrders, IPlatformChannel channel, ILogger logger)
    {
        _uow = uow;
        _store = store;
        _clock = clock;
        _saleOrders = saleOrders;
        _channel = channel;
        _logger = logger;
    }

    /// <summary>
    /// Tags the clock reading as UTC without converting it, so the timestamps written and compared
    /// below carry DateTimeKind.Utc even if the clock returns an unspecified kind.
    /// </summary>
    protected DateTime Now => DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);

    /// <summary>
    /// Order matters. Pulling first makes newly stored orders and cancels visible to the later
    /// steps, and cancels run before reconciliation so a sale changed by a cancel is read in its
    /// new state. Dispatch runs after reconciliation so commands enqueued in this pass can be sent
    /// in the same pass. The branch list is read once, outside Guard, so a failure to list branches
    /// ends the pass before any step runs.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken ct = default)
    {
        var branches = await _channel.ListActiveBranchesAsync(ct);

        foreach (var branch in branches)
            await Guard("olay çekme", () => _channel.PullAsync(branch, ct));

        await Guard("platform iptali", () => ApplyPlatformCancelsAsync(ct));
        await Guard("durum eşitleme", () => ReconcileFulfillmentAsync(ct));

        foreach (var branch in branches)
            await Guard("komut iletimi", () => DispatchCommandsAsync(branch, ct));

        foreach (var branch in branches)
            await Guard("müsaitlik iletimi", () => DispatchAvailabilityAsync(branch, ct));

        await Guard("bakım", () => MaintenanceAsync(ct));
    }

    /// <summary>
    /// Rethrows OperationCanceledException, which includes TaskCanceledException, so a cancelled
    /// token stops the whole pass. Any other exception is logged with the channel name and the step
    /// label and then swallowed, so the step is tried again only on the next RunOnceAsync call.
    /// </summary>
    private async Task Guard(string step, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Platform} {Step} adımı başarısız (sonraki turda tekrar denenecek).",
                _channel.DisplayName, step);
        }
    }

    /// <summary>
    /// Geçici hata ayrımı: zaman aşımı, HTTP, G/Ç, soket ve geçici
    /// veritabanı hataları (iç hatalar dahil) geçici sayılır.
    /// </summary>
    public static bool IsTransient(Exception ex)
    {
        // Walks the InnerException chain, so a wrapper such as an InvalidOperationException around
        // a SocketException counts as transient; a DbException counts only when its IsTransient
        // flag is true.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is TimeoutException or HttpRequestException or IOException or SocketException
                || e is DbException { IsTransient: true })
                return true;
        }
        return false;
    }

    /// <summary>
    /// Applies queued platform cancellations to the open POS sales.
    /// </summary>
    public async Task ApplyPlatformCancelsAsync(CancellationToken ct = default)
    {
        // Nothing is written yet, so the pending list is read in a transaction that is then rolled
        // back. The rollback uses CancellationToken.None so the transaction is still closed when
        // ct has been cancelled.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        IReadOnlyList<ExternalOrderRow> pending;
        try
        {
            pending = await _store.ListPendingCancelsAsync(_channel.Platform, Now, PlatformOrderService.AcceptClaimStale, ct);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None);
        }

        foreach (var order in pending)
        {
            // An order with no linked sale has nothing to void locally, so only the store row is
            // cancelled, in its own committed transaction, and the loop moves on.
            if (order.SaleId is null)
            {
                await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
                try
                {
                    await _store.CancelAcceptingWithoutSaleAsync(order.Id, Now, PlatformOrderService.AcceptClaimStale, ct);
                    await _uow.CommitAsync(ct);
                }
                catch
                {
                    await _uow.RollbackAsync(CancellationToken.None);
                    throw;
                }
                continue;
            }

            await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            AcceptedOrderSaleRow? state;
            try
            {
                state = await _store.GetSaleStateAsync(order.Id, ct);
            }
            finally
            {
                await _uow.RollbackAsync(CancellationToken.None);
            }

            // With no sale state found, the cancel is not marked applied and the order is skipped
            // for now.
            if (state is null)
                continue;

            string? warning = null;
            var done = true;

            // An already voided sale needs no action: done stays true and warning stays null, so
            // the cancel is simply marked applied.
            if (state.SaleStatus != "Voided")
            {
                // Any collected money blocks the automatic void, whether shown by amount or by a
                // Paid or Refunded status; for example, a sale with PaidTotal 0 but status Paid
                // still only gets PaidCancelWarning.
                var paid = state.PaidTotal > 0m || state.SaleStatus is "Paid" or "Refunded";
                if (paid)
                {
                    warning = PaidCancelWarning;
                }
                else
                {
                    // This call runs outside any transaction here. The void key is built from the
                    // platform, the literal void and the order token, so a retry after a later
                    // failure passes the same key as the first attempt.
                    var result = await _saleOrders.CancelByPlatformAsync(
                        state.SaleId, state.BranchId,
                        PlatformIds.Deterministic(_channel.Platform, "void", order.Token),
                        $"{_channel.DisplayName} siparişi platform tarafından iptal edildi", ct);

                    if (result.IsFailure)
                    {
                        if (result.Error.Code == "conflict")
                        {
                            // The sale is no longer voidable, so record the cancel
                            // as arriving after the order closed.
                            warning = ClosedCancelWarning;
                        }
                        else
                        {
                            // Any other failure leaves done false, so SetCancelAppliedAsync is not
                            // called for this order in this pass.
                            done = false;
                            _logger.LogWarning("{OrderId} platform iptali satışa uygulanamadı: {Error}",
                                order.Id, result.Error.Message);
                        }
                    }
                }
            }

            if (!done)
                continue;

            // Marking the cancel applied is a separate commit after the sale call. If it throws,
            // the sale change already made stays in place, and the orders after this one wait for
            // the next pass.
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
            try
            {
                await _store.SetCancelAppliedAsync(order.Id, warning, Now, ct);
                await _uow.CommitAsync(ct);
            }
            catch
            {
                await _uow.RollbackAsync(CancellationToken.None);
                throw;
            }
        }
    }

    /// <summary>
    /// Turns the local fulfillment progress of open accepted orders into platform
    /// commands, and closes orders that are completed, cancelled or voided.
    /// </summary>
    public async Task ReconcileFulfillmentAsync(CancellationToken ct = default)
    {
        // The closes and enqueues for every open order share one transaction, so a single failing
        // row rolls back the whole batch.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            var rows = await _store.ListOpenAcceptedWithSaleAsync(_channel.Platform, ct);

            foreach (var row in rows)
            {
                if (row.SaleStatus is "Voided" or "Refunded" || row.FulfillmentStatus == ExternalOrderStatus.Cancelled)
                {
                    await _store.CloseOrderAsync(row.OrderId, Now, ct);
                    continue;
                }

                // A null fulfillment status is passed as an empty string. Each command id is built
                // from the platform, cmd- plus the command name, and the order token, so the same
                // order and command map to the same id on every pass.
                foreach (var command in _channel.CommandsFor(row.FulfillmentStatus ?? string.Empty, row.OrderType))
                {
                    await _store.EnqueueCommandAsync(
                        PlatformIds.Deterministic(_channel.Platform, $"cmd-{command}", row.Token),
                        row.BranchId, row.OrderId, command, "{}", Now, null, ct);
                }

                // A completed order gets its commands queued first and is then closed in the same
                // transaction, so the closing pass still enqueues its final commands.
                if (row.FulfillmentStatus == "Completed")
                    await _store.CloseOrderAsync(row.OrderId, Now, ct);
            }

            await _uow.CommitAsync(ct);
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Sends due commands and polls those already posted but not yet confirmed.
    /// </summary>
    public async Task DispatchCommandsAsync(ChannelBranch branch, CancellationToken ct = default)
    {
        // Commands are read in a rolled-back transaction and then handled one by one, each result
        // committed on its own. A Posted row is polled for confirmation, and any other returned
        // row is sent.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        IReadOnlyList<ExternalCommandRow> due;
        try
        {
            due = await _store.ListActiveCommandsAsync(_channel.Platform, branch.BranchId, Now, 50, ct);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None);
        }

        foreach (var command in due)
        {
            if (command.Status == CommandStatus.Posted)
                await PollCommandAsync(branch, command, ct);
            else
                await PostCommandAsync(branch, command, ct);
        }
    }

    /// <summary>
    /// Only sending counts an attempt: attempts is the stored count plus one, and every outcome
    /// writes it back. Posted records the post time and leaves the row waiting for a poll, while
    /// Sent records both the post and finish times. Skipped and the default branch, which covers
    /// Permanent, finish the row with an error.
    /// </summary>
    private async Task PostCommandAsync(ChannelBranch branch, ExternalCommandRow command, CancellationToken ct)
    {
        var result = await _channel.SendCommandAsync(branch, command, ct);
        var now = Now;
        var attempts = command.Attempts + 1;

        switch (result.Outcome)
        {
            case CommandOutcome.Posted:
                await SaveCommandAsync(command.Id, CommandStatus.Posted, attempts, null, null, now, null, ct);
                break;
            case CommandOutcome.Sent:
                await SaveCommandAsync(command.Id, CommandStatus.Sent, attempts, null, null, now, now, ct);
                break;
            case CommandOutcome.Skipped:
                await SaveCommandAsync(command.Id, CommandStatus.Skipped, attempts, null, result.Error, null, now, ct);
                break;
            // A transient result goes back to pending, with the next try Backoff(attempts) seconds
            // later. That delay is 5 times 2 to the power of the attempt count, capped at 300: the
            // first failure waits 10 seconds, the third 40, the fifth 160, and the sixth and later
            // 300.
            case CommandOutcome.Transient:
                await SaveCommandAsync(command.Id, CommandStatus.Pending, attempts,
                    now.AddSeconds(Backoff(attempts)), result.Error ?? "Platforma ulaşılamadı", null, null, ct);
                break;
            default:
                await SaveCommandAsync(command.Id, CommandStatus.Failed, attempts, null,
                    result.Error ?? "Platform komutu reddetti", null, now, ct);
                break;
        }
    }

    /// <summary>
    /// Polling never increments attempts. An Unchanged outcome has no case, so nothing is saved and
    /// the row stays Posted, to be polled again on a later pass.
    /// </summary>
    private async Task PollCommandAsync(ChannelBranch branch, ExternalCommandRow command, CancellationToken ct)
    {
        var result = await _channel.PollCommandAsync(branch, command, ct);
        var now = Now;

        switch (result.Outcome)
        {
            // The next try is set to now, so the row is due for a fresh send as soon as it is
            // listed again.
            case PollOutcome.Lost:
                // The platform no longer knows the command: send it again.
                await SaveCommandAsync(command.Id, CommandStatus.Pending, command.Attempts, now,
                    "Relay komutu bulunamadı; yeniden gönderilecek.", null, null, ct);
                break;
            case PollOutcome.Sent:
                await SaveCommandAsync(command.Id, CommandStatus.Sent, command.Attempts, null, null, null, now, ct);
                break;
            case PollOutcome.Skipped:
                await SaveCommandAsync(command.Id, CommandStatus.Skipped, command.Attempts, null, result.Error, null, now, ct);
                break;
            case PollOutcome.Failed:
                await SaveCommandAsync(command.Id, CommandStatus.Failed, command.Attempts, null,
                    result.Error ?? "Platform komutu kabul etmedi.", null, now, ct);
                break;
        }
    }

    /// <summary>
    /// Sends queued product availability changes one at a time, committing each result separately,
    /// with the same backoff and error fallbacks as order commands.
    /// </summary>
    public async Task DispatchAvailabilityAsync(ChannelBranch branch, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        IReadOnlyList<ExternalAvailabilityRow> due;
        try
        {
            due = await _store.ListDueAvailabilityAsync(_channel.Platform, branch.BranchId, Now, 100, ct);
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None);
        }

        foreach (var item in due)
        {
            // Availability is a product-level command, not an order
            // command, so it is sent as a one-off command rather than a queue row.
            var command = new ExternalCommandRow
            {
                Id = item.Id,
                BranchId = item.BranchId,
                Kind = CommandKinds.ProductAvailability,
                RequestJson = PlatformAvailability.BuildRequest(item.RemoteCode, item.Available),
                OrderToken = "",
            };
            // The command built above reuses the availability row's id and carries an empty order
            // token, because it is not tied to an order.
            var result = await _channel.SendCommandAsync(branch, command, ct);
            var now = Now;
            var attempts = item.Attempts + 1;

            switch (result.Outcome)
            {
                // Posted counts as done here because availability has no polling path; both
                // outcomes record the synced time.
                case CommandOutcome.Sent:
                case CommandOutcome.Posted:
                    await SaveAvailabilityAsync(item.Id, CommandStatus.Sent, attempts, null, null, now, ct);
                    break;
                case CommandOutcome.Skipped:
                    await SaveAvailabilityAsync(item.Id, CommandStatus.Skipped, attempts, null, result.Error, null, ct);
                    break;
                case CommandOutcome.Transient:
                    await SaveAvailabilityAsync(item.Id, CommandStatus.Pending, attempts,
                        now.AddSeconds(Backoff(attempts)), result.Error ?? "Platforma ulaşılamadı", null, ct);
                    break;
                default:
                    await SaveAvailabilityAsync(item.Id, CommandStatus.Failed, attempts, null,
                        result.Error ?? "Platform müsaitliği reddetti", null, ct);
                    break;
            }
        }
    }

    private async Task SaveAvailabilityAsync(Guid id, string status, int attempts, DateTime? next,
        string? error, DateTime? synced, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            await _store.UpdateAvailabilityResultAsync(id, status, attempts, next, error, synced, Now, ct);
            await _uow.CommitAsync(ct);
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>Doubling retry delay in seconds, capped at five minutes.</summary>
    internal static double Backoff(int attempts) => Math.Min(300, 5 * Math.Pow(2, Math.Min(attempts, 6)));

    /// <summary>
    /// The arguments are status, attempts, next try, error, posted time and finished time, and
    /// callers pass null where an outcome has no value. The update stamp comes from a fresh Now,
    /// not from the times passed in.
    /// </summary>
    private async Task SaveCommandAsync(Guid id, string status, int attempts, DateTime? next,
        string? error, DateTime? posted, DateTime? finished, CancellationToken ct)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            await _store.UpdateCommandAsync(id, status, attempts, next, error, posted, finished, Now, ct);
            await _uow.CommitAsync(ct);
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    public async Task MaintenanceAsync(CancellationToken ct = default)
    {
        // Expiry and the raw-body purge commit together, and a failure in either rolls back both.
        // The log line is written only after the commit, and only when either count is above zero.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            var expired = await _store.ExpirePendingAsync(_channel.Platform, Now, ExpiryGrace, ct);
            var purged = await _store.PurgeRawBodiesAsync(_channel.Platform, Now, RawBodyRetention, UnclosedOrderRetention, ct);
            await _uow.CommitAsync(ct);

            if (expired > 0 || purged > 0)
            {
                _logger.LogInformation("{Platform} bakım: {Expired} sipariş süresi doldu, {Purged} ham gövde silindi.",
                    _channel.DisplayName, expired, purged);
            }
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
