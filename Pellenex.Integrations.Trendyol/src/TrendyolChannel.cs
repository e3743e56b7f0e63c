using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Integrations.Platform;
using Pellenex.Integrations.Platform.Orders;
using Pellenex.Integrations.Platform.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Trendyol.Client;
using Pellenex.Integrations.Trendyol.Orders;
using Pellenex.Integrations.Trendyol.Persistence;
using Pellenex.Integrations.Trendyol.Settings;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Trendyol;

/// <summary>
/// Trendyol pluggable channel implementation for the generic integration contract.
/// <para>
/// Packages are persisted via <c>PlatformStore.InsertOrderIfNewAsync</c>; status changes of
/// known orders go through <c>PlatformStore.SetPlatformStatusAsync</c>, and <c>Cancelled</c> /
/// <c>UnSupplied</c> through <c>PlatformStore.ApplyCancelSignalAsync</c>. A package that cannot
/// be parsed is recorded as a failed order.
/// </para>
/// <para>
/// <b>Outbound.</b> <c>SendCommandAsync</c> routes <c>accept</c> / <c>prepared</c> /
/// <c>picked-up</c> / <c>delivered</c> / <c>reject</c> / <c>product_availability</c> to the
/// matching Go Order action.
/// </para>
/// </summary>
public sealed partial class TrendyolChannel(
    IUnitOfWork uow,
    TrendyolStore settingsStore,
    PlatformStore store,
    ISecretProtector protector,
    ITrendyolClient client,
    TrendyolOptions options,
    TrendyolPollGate gate,
    ITenantContext tenant,
    IClock clock,
    ILogger<TrendyolChannel> logger) : IPlatformChannel
{
    /// <summary>Initial look-back window.</summary>
    public static readonly TimeSpan InitialLookback = TimeSpan.FromMinutes(30);

    /// <summary>Overlap between consecutive polls.</summary>
    public static readonly TimeSpan Overlap = TimeSpan.FromMinutes(5);

    /// <summary>Page size sent to Trendyol.</summary>
    public const int PageSize = 50;

    /// <summary>Ceiling on pages walked in one poll.</summary>
    public const int MaxPages = 100;

    /// <summary>Statuses polled each cycle.</summary>
    public static readonly string[] PollStatuses =
    [
        "Created",
        "Picking",
        "Invoiced",
        "Cancelled",
        "UnSupplied",
        "Shipped",
        "Delivered",
    ];

    private IUnitOfWork uow = uow;
    private TrendyolStore settingsStore = settingsStore;
    private PlatformStore store = store;
    private ISecretProtector protector = protector;
    private ITrendyolClient client = client;
    private TrendyolOptions options = options;
    private TrendyolPollGate gate = gate;
    private ITenantContext tenant = tenant;
    private IClock clock = clock;
    private ILogger<TrendyolChannel> logger = logger;

    /// <summary>Processor-wide string identifier — <c>trendyol</c>.</summary>
    public string Platform => "trendyol";

    /// <summary>Human-readable channel label for UI listings.</summary>
    public string DisplayName => "Trendyol Yemek";

    /// <summary>Mikro payment-method code.</summary>
    public string PaymentMethodCode => "TRENDYOL";

    /// <summary>Mikro payment-method name.</summary>
    public string PaymentMethodName => "Trendyol GO Online";

    /// <summary>Message shown when the acceptance could not be delivered to Trendyol.</summary>
    public string AcceptFailedMessage => "Kabul Trendyol'a iletilemedi; sipariş ve satış duruyor. Siparişi Trendyol satıcı panelinden kontrol edin.";

    /// <summary>
    /// The clock's value is stamped as UTC whatever its Kind is, so every timestamp written by this
    /// channel carries DateTimeKind.Utc.
    /// </summary>
    private DateTime Now => DateTime.SpecifyKind(clock.UtcNow, DateTimeKind.Utc);

    private TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(0, options.PollIntervalSeconds));

    /// <summary>
    /// Projection of a Trendyol Go Order package into <see cref="PlatformOrder"/>.
    /// Implementation in <see cref="TrendyolPackageParser"/>.
    /// </summary>
    public PlatformOrder? ParseOrder(string rawJson)
        => TrendyolPackageParser.TryParse(rawJson);

    /// <summary>
    /// Per-branch options: the default preparation time and whether the branch delivers with
    /// its own couriers. Missing settings fall back to 20 minutes and no own courier.
    /// </summary>
    public async Task<ChannelBranchOptions> GetBranchOptionsAsync(Guid branchId, CancellationToken ct)
    {
        TrendyolSettings? settings = await settingsStore.GetSettingsAsync(branchId, protector, ct);

        return new ChannelBranchOptions(settings?.DefaultPreparationMinutes ?? 20, settings?.OwnCourier ?? false);
    }

    /// <summary>Reject reasons offered for an order type, see <see cref="TrendyolRejectReasons"/>.</summary>
    public IReadOnlyList<RejectReason> RejectReasonsFor(string orderType, bool isTest, ChannelBranchOptions options)
        => TrendyolRejectReasons.For(orderType, options.OwnCourier);

    /// <summary>Every enabled, connectable Trendyol branch in the business DB.</summary>
    public async Task<IReadOnlyList<ChannelBranch>> ListActiveBranchesAsync(CancellationToken ct)
    {
        List<ChannelBranch> branches = [];

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);

        try
        {
            IReadOnlyList<Guid> ids = await settingsStore.ListEnabledBranchesAsync(ct);
            foreach (Guid branchId in ids)
            {
                TrendyolSettings? settings = await settingsStore.GetSettingsAsync(branchId, protector, ct);

                // Branches without a usable connection are left out, even when enabled.
                if (settings is not null && settings.HasConnection)
                    branches.Add(new ChannelBranch(settings.BranchId, settings));
            }
        }
        finally
        {
            // Rolled back even on success because the unit of work here only reads.
            await uow.RollbackAsync();
        }

        return branches;
    }

    /// <summary>
    /// <c>prepared</c> once the order is ready or later; <c>picked-up</c> / <c>delivered</c> only
    /// for orders the vendor delivers itself.
    /// </summary>
    public IReadOnlyList<string> CommandsFor(string fulfillmentStatus, string orderType)
    {
        // Capacity 3 is the most commands the rules below can add.
        List<string> commands = new(3);

        if (fulfillmentStatus is "Ready" or "OutForDelivery" or "Completed")
            commands.Add("prepared");

        if (orderType == "VendorDelivery")
        {
            if (fulfillmentStatus is "OutForDelivery" or "Completed")
                commands.Add("picked-up");

            if (fulfillmentStatus == "Completed")
                commands.Add("delivered");
        }

        return commands;
    }

    /// <summary>Stores or updates one package in its own short transaction.</summary>
    private async Task ProcessPackageAsync(Guid branchId, string raw, CancellationToken ct)
    {
        // A package without an id is only logged. It cannot be parked either, because the failed
        // row is keyed by that id.
        string? id = TrendyolPackageParser.PackageId(raw);

        if (id is null)
        {
            logger.LogWarning("Trendyol paketi kimliksiz geldi; atlandı.");

            return;
        }

        // A missing status becomes empty. A new package with no status is not stored, and a known
        // order with no status is left unchanged.
        string status = TrendyolPackageParser.Status(raw) ?? "";

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            ExternalOrderRow? existing = await store.GetOrderByTokenAsync(Platform, id, ct);

            if (existing is null)
            {
                // Only a newly created package is stored as a new order.
                if (status == "Created")
                {
                    PlatformOrder? order = TrendyolPackageParser.TryParse(raw);

                    if (order is null)
                    {
                        // A package that can't be projected is recorded as failed so it stays visible.
                        await uow.RollbackAsync();
                        // The current unit of work is rolled back first because ParkFailedAsync
                        // begins its own, and the return skips the commit below.
                        await ParkFailedAsync(branchId, raw, "Trendyol paketi çözümlenemedi.", ct);

                        return;
                    }

                    ExternalOrderRow row = PlatformOrderRows.FromOrder(
                        order, Platform, branchId, remoteOrderId: id,
                        seq: null, protector.Protect(raw), Now);

                    // The row is keyed by platform and package id, the same pair looked up above.
                    await store.InsertOrderIfNewAsync(row, Now, ct);
                }
            }
            else if (existing.BranchId == branchId)
            {
                // An order we already know of can move to any state.
                bool cancel = status is "Cancelled" or "UnSupplied";

                // Cancelled and UnSupplied are not compared with existing.PlatformStatus, so a
                // repeated cancel package calls ApplyCancelSignalAsync again. Other statuses are
                // written only when non-empty, not Created and different from the stored one, so a
                // late Created never overwrites a later status.
                if (cancel)
                    await store.ApplyCancelSignalAsync(existing, status, Now, ct);
                else if (status.Length > 0 && status != "Created" && status != existing.PlatformStatus)
                    await store.SetPlatformStatusAsync(existing.Id, status, Now, ct);
            }

            // Anything else (another branch's order, a stray status) is dropped.
            await uow.CommitAsync(ct);
        }
        catch
        {
            // Any failure undoes the partial writes of this package and reaches the caller.
            await uow.RollbackAsync();

            throw;
        }
    }

    /// <summary>
    /// Records a package that this worker cannot use as a failed order keyed
    /// <c>failed-package:{id}</c>, so it leaves a trace instead of vanishing.
    /// </summary>
    private async Task ParkFailedAsync(Guid branchId, string raw, string message, CancellationToken ct)
    {
        string? id = TrendyolPackageParser.PackageId(raw);

        // Without an id there is no key, so nothing is recorded.
        if (id is null)
            return;

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);

        try
        {
            await store.InsertFailedOrderAsync(
                Platform, branchId, "failed-package:" + id,
                seq: null, protector.Protect(raw),
                message + " Siparişi Trendyol satıcı panelinden kontrol edin.", Now, ct);

            await uow.CommitAsync(ct);
        }
        catch
        {
            await uow.RollbackAsync();

            throw;
        }
    }

    private async Task SavePollStateAsync(Guid branchId, long? watermark, string? error, CancellationToken ct)
    {
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            await settingsStore.UpdatePollStateAsync(branchId, watermark, Now, error, ct);
            await uow.CommitAsync(ct);
        }
        catch
        {
            await uow.RollbackAsync();

            throw;
        }
    }

    /// <summary>
    /// Maps one outbound command onto its Go Order action.
    /// <para>
    /// When <c>accept</c> is answered with <c>409</c>, the package is read again and the command
    /// counts as sent if the package is already <c>Picking</c>, <c>Invoiced</c>, <c>Shipped</c>
    /// or <c>Delivered</c>.
    /// </para>
    /// </summary>
    public async Task<CommandSendResult> SendCommandAsync(ChannelBranch branch, ExternalCommandRow c, CancellationToken ct)
    {
        // The cast relies on the branch settings being TrendyolSettings, as
        // ListActiveBranchesAsync builds them.
        TrendyolSettings s = (TrendyolSettings)branch.Settings;
        TrendyolConnection conn = s.ToConnection(options);

        JsonObject? json = null;

        try
        {
            // Valid JSON that is not an object, such as an array, also leaves json null.
            json = JsonNode.Parse(c.RequestJson) as JsonObject;
        }
        catch (JsonException)
        {
            // Malformed JSON — leave null; the per-action handler falls back or rejects.
        }

        TrendyolResult<bool> result;

        switch (c.Kind)
        {
            case "prepared":
                // On Trendyol's side, "prepared" is the Invoiced transition.
                result = await client.InvoicedAsync(conn, c.OrderToken, ct);
                break;

            case "accept":
            {
                // Without prepMinutes, the branch default is used.
                int requested = json?["prepMinutes"]?.GetValue<int>() ?? s.DefaultPreparationMinutes;

                // Preparation time is at least 3 minutes. A request of 1 is sent as 3, and 25 is
                // sent as 25.
                int prep = Math.Max(3, requested);

                result = await client.PickedAsync(conn, c.OrderToken, prep, ct);

                // A 409 may mean the package is already past acceptance. If so, the accept counts
                // as sent. Otherwise the original failure is reported below.
                if (!result.Ok && result.StatusCode == 409)
                {
                    TrendyolResult<string> current = await client.GetPackageAsync(conn, c.OrderToken, ct);

                    if (current.Ok && TrendyolPackageParser.Status(current.Value) is "Picking" or "Invoiced" or "Shipped" or "Delivered")
                        return new CommandSendResult(CommandOutcome.Sent, null);
                }

                break;
            }
            case "picked-up":
                // Without own couriers, Trendyol's couriers carry the order. The command is
                // acknowledged without calling Trendyol.
                if (!s.OwnCourier)
                {
                    return new CommandSendResult(CommandOutcome.Skipped, "Restoran kendi kuryesini kullanmıyor; yolda bildirimi gönderilmez.");
                }

                result = await client.ManualShippedAsync(conn, c.OrderToken, ct);
                break;

            case "delivered":
                // Same rule as picked-up: only own-courier branches report delivery.
                if (!s.OwnCourier)
                {
                    return new CommandSendResult(CommandOutcome.Skipped, "Restoran kendi kuryesini kullanmıyor; teslim bildirimi gönderilmez.");
                }

                result = await client.ManualDeliveredAsync(conn, c.OrderToken, ct);
                break;

            case "reject":
            {
                // The reason arrives as a numeric string. For example, "5" becomes code 5.
                // Anything non-numeric is rejected before any call to Trendyol.
                if (!int.TryParse(json?["reasonCode"]?.GetValue<string>(), out int rejectCode))
                {
                    return new CommandSendResult(CommandOutcome.Permanent, "Ret nedeni kodu geçersiz.");
                }

                // The reject request needs the package's item ids, so the live package is loaded first.
                TrendyolResult<string> pkg = await client.GetPackageAsync(conn, c.OrderToken, ct);

                // A transient failure to load the package leaves the reject for retry. Any other
                // failure ends it.
                if (!pkg.Ok)
                {
                    return new CommandSendResult(
                        pkg.IsTransient ? CommandOutcome.Transient : CommandOutcome.Permanent, pkg.Error);
                }

                IReadOnlyList<string> itemIds = TrendyolPackageParser.ItemIds(pkg.Value);

                // Without item ids there is nothing to mark unsupplied, so the command is
                // rejected.
                if (itemIds.Count == 0)
                {
                    return new CommandSendResult(CommandOutcome.Permanent, "Paketin kalem kimlikleri okunamadı.");
                }

                result = await client.UnsuppliedAsync(conn, c.OrderToken, itemIds, rejectCode, ct);
                break;
            }

            case "product_availability":
            {
                (string remoteId, bool enabled) = PlatformAvailability.Parse(c.RequestJson);

                // A command with no remote product id cannot be addressed and is rejected without
                // a call.
                if (string.IsNullOrEmpty(remoteId))
                {
                    return new CommandSendResult(CommandOutcome.Permanent, "Müsaitlik komutunda remoteId yok.");
                }

                result = await client.SetProductAvailabilityAsync(conn, remoteId, enabled, ct);
                break;
            }

            // Unknown kinds are rejected, not retried.
            default:
                return new CommandSendResult(CommandOutcome.Permanent, "Bilinmeyen komut türü.");
        }

        // Transient failures are reported as Transient so the caller can retry. All other failures
        // are final rejections.
        if (result.Ok)
            return new CommandSendResult(CommandOutcome.Sent, null);

        return new CommandSendResult(result.IsTransient ? CommandOutcome.Transient : CommandOutcome.Permanent, result.Error);
    }

    /// <inheritdoc />
    /// <remarks>Always returns <see cref="PollOutcome.Unchanged"/>.</remarks>
    public Task<CommandPollResult> PollCommandAsync(ChannelBranch branch, ExternalCommandRow command, CancellationToken ct)
        => Task.FromResult(new CommandPollResult(PollOutcome.Unchanged, null));
}
