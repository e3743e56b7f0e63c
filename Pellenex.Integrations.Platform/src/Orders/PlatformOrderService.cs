/*
 * Runs the in-store side of orders that arrive from an external ordering platform: listing them
 * with their mapping and command state, accepting them into a sale, rejecting them, and
 * maintaining product-code mappings and per-product availability. Work runs inside short units of
 * work from uow. Read-only paths always roll back, while writes commit their state change together
 * with any outbound command they enqueue. Acceptance is split into stages: a read-only validation
 * pass, a committed claim on the order, sale creation through OpenOrAppendSaleService, optional
 * online-payment collection through CloseSaleWithPaymentService, and a final commit that marks the
 * order accepted and queues an accept command. Orders and availability are scoped to the session's
 * branch and the channel's platform, while mappings are scoped to the platform only.
 */
using System.Data;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Common;
using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Integrations.Platform.Persistence;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Platform.Orders;

/// <summary>
/// Coordinates order handling for one platform channel. Every store call passes channel.Platform,
/// so each instance sees only its own platform's orders and mappings.
/// </summary>
public class PlatformOrderService(
    IPlatformChannel channel,
    IUnitOfWork uow,
    PlatformStore store,
    ISecretProtector protector,
    IClock clock,
    IPosSession session,
    IProductRepository products,
    ISaleRepository sales,
    OpenOrAppendSaleService appender,
    CloseSaleWithPaymentService closer,
    ILogger logger)
{
    /// <summary>
    /// Shared by both cancellation checks in AcceptAsync, so the caller gets the same conflict text
    /// whether the platform cancelled before the sale was created or before payment was collected.
    /// </summary>
    private const string PlatformCancelledMessage = "Sipariş platform tarafından iptal edilmiş; kabul edilmedi.";

    /// <summary>
    /// Exposes the channel to derived classes; members of this class use the primary-constructor
    /// parameter directly.
    /// </summary>
    protected IPlatformChannel Channel => channel;

    /// <summary>
    /// SpecifyKind only relabels the clock value as UTC and does not convert it. Each read of Now
    /// queries the clock again, so two uses in one method can differ slightly.
    /// </summary>
    private DateTime Now => DateTime.SpecifyKind(clock.UtcNow, DateTimeKind.Utc);
    /// <summary>
    /// Builds ids for sales, payments and commands from a purpose string plus an order token.
    /// Distinct purposes such as "sale", "pay", "cmd-accept" and "cmd-reject" keep the ids for the
    /// same order apart.
    /// </summary>
    private Guid Id(string purpose, string token) => PlatformIds.Deterministic(channel.Platform, purpose, token);

    public async Task<Result<IReadOnlyList<ExternalOrderDto>>> ListAsync(string filter, int limit, CancellationToken ct = default)
    {
        // Only the literal "pending" (any casing) switches to pending mode. Any other filter,
        // including null or empty, passes a null status list to the store.
        var pendingOnly = string.Equals(filter, "pending", StringComparison.OrdinalIgnoreCase);
        // Failed orders are listed with the pending ones so staff can see them. The filter below
        // drops those older than 24 hours.
        string[]? statuses = pendingOnly ? ["Pending", "Accepting", "Failed"] : null;

        // Read-only: the unit of work is always rolled back in the finally block, including when a
        // query throws.
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // The limit is clamped before querying, so 0 becomes 1 and 500 becomes 200.
            var rows = await store.ListOrdersAsync(channel.Platform, session.BranchId, statuses, Math.Clamp(limit, 1, 200), ct).ConfigureAwait(false);

            if (pendingOnly)
            {
                // Keeps every Pending and Accepting row, but a Failed row only if it was received
                // within the last 24 hours. For example, a Failed order received 25 hours ago
                // disappears from the pending view.
                rows = rows.Where(r => r.Status != "Failed" || r.ReceivedAtUtc >= Now.AddHours(-24)).ToList();
            }

            var options = await channel.GetBranchOptionsAsync(session.BranchId, ct).ConfigureAwait(false);

            // Commands for all listed orders are fetched in one call and then split per order when
            // each DTO is built.
            var commands = await store.ListCommandsForOrdersAsync(rows.Select(r => r.Id).ToList(), ct).ConfigureAwait(false);
            // Items come from the stored ItemsJson summary, not the protected raw body. A row with
            // malformed JSON yields an empty or partial list, which blocks CanAccept if it ends up
            // empty.
            var items = rows.ToDictionary(r => r.Id, r => ParseItems(r.ItemsJson));
            // Collects each distinct non-null remote code across all rows, so mappings are
            // resolved in one store call.
            var codes = items.Values.SelectMany(i => i).Select(i => i.RemoteCode).Where(c => c is not null).Distinct().Select(c => c!).ToList();
            var map = await store.ResolveMappingsAsync(channel.Platform, codes, ct).ConfigureAwait(false);

            return Result.Success<IReadOnlyList<ExternalOrderDto>>(
                rows.Select(r => ToDto(r, items[r.Id], map, commands.Where(c => c.OrderId == r.Id).ToList(), Now, options)).ToList());
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    public async Task<Result<IReadOnlyList<RejectReason>>> GetRejectReasonsAsync(string? orderType, bool test, CancellationToken ct = default)
    {
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var options = await channel.GetBranchOptionsAsync(session.BranchId, ct).ConfigureAwait(false);
            // A blank or whitespace order type is normalised to null before it reaches the
            // channel.
            return Result.Success(channel.RejectReasonsFor(string.IsNullOrWhiteSpace(orderType) ? null : orderType, test, options));
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The 30-second window after which an Accepting claim with no sale counts as abandoned. The
    /// claim, reject and rejectability checks all use it.
    /// </summary>
    public static readonly TimeSpan AcceptClaimStale = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Reads the stored item array leniently. A missing name becomes "", a missing or non-numeric
    /// quantity becomes 1, and a missing price becomes 0. Code and comment are kept only when they
    /// are JSON strings.
    /// </summary>
    private static List<ParsedItem> ParseItems(string json)
    {
        var items = new List<ParsedItem>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                List<string>? options = null;
                if (el.TryGetProperty("toppings", out var opts) && opts.ValueKind == JsonValueKind.Array)
                {
                    // Only string elements of "toppings" are kept; numbers, objects and nulls in
                    // the array are skipped.
                    options = opts.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();
                }

                items.Add(new ParsedItem(
                    el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    el.TryGetProperty("quantity", out var q) && q.TryGetDecimal(out var qv) ? qv : 1,
                    el.TryGetProperty("paidPrice", out var p) && p.TryGetDecimal(out var pv) ? pv : 0,
                    el.TryGetProperty("remoteCode", out var rc) && rc.ValueKind == JsonValueKind.String ? rc.GetString() : null,
                    el.TryGetProperty("comment", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null,
                    options));
            }
        }
        catch (JsonException)
        {
        }

        return items;
    }

    /// <summary>
    /// Projects a stored order row into the listing DTO. It combines the parsed items, the resolved
    /// code-to-product map, this order's commands and the branch options.
    /// </summary>
    private ExternalOrderDto ToDto(ExternalOrderRow r, List<ParsedItem> items, Dictionary<string, Guid> map, List<ExternalCommandRow> commands, DateTime now, ChannelBranchOptions options)
    {
        // An item is unmapped when it has no remote code or its code is absent from the map. The
        // same test sets each item's mapped flag below.
        var unmapped = items.Where(i => i.RemoteCode is null || !map.ContainsKey(i.RemoteCode))
            .Select(i => new UnmappedProductDto(i.RemoteCode, i.Name)).ToList();
        // Any failed accept command raises the flag, even if a later accept command succeeded.
        var acceptFailed = commands.Any(c => c.Kind == "accept" && c.Status == "failed");
        // Accept is offered only for Pending or Accepting orders that have at least one parsed
        // item and no unmapped item. An order whose item JSON failed to parse therefore can't be
        // accepted from the list.
        var canAccept = r.Status is "Pending" or "Accepting" &&
            unmapped.Count == 0 && items.Count > 0;

        return new ExternalOrderDto(
            r.Id, r.Platform, r.PlatformCode, r.ShortCode, r.OrderType, r.Status, r.IsTest, r.IsPreorder,
            r.PaymentStatus, r.PaymentType, r.CustomerName, r.CustomerPhoneMasked, r.Comment,
            items.Select(i => new ExternalOrderItemDto(i.Name, i.Quantity, i.PaidPrice, i.RemoteCode, i.Comment, i.RemoteCode is not null && map.ContainsKey(i.RemoteCode), i.Options is { Count: > 0 } ? i.Options : null)).ToList(),
            r.PlatformTotal, r.SaleTotal, r.PriceMismatch, r.ExpiryUtc, r.ReceivedAtUtc, r.SaleId,
            r.PlatformStatus, r.PlatformCancelledAtUtc, r.CancelWarning, r.RejectReason,
            canAccept, unmapped,
            RejectReasons: IsRejectable(r, now) ? channel.RejectReasonsFor(r.OrderType, r.IsTest, options) : [],
            commands.Select(c => new ExternalOrderCommandDto(c.Kind, c.Status, c.Attempts, c.LastError, c.PostedAtUtc, c.FinishedAtUtc)).ToList(),
            r.CollectionPending,
            AcceptCommandFailed: acceptFailed, AcceptCommandMessage: acceptFailed ? channel.AcceptFailedMessage : null, FailureMessage: r.FailureMessage, SourceApp: r.SourceApp ?? channel.DisplayName);
    }

    /// <summary>
    /// An order can be rejected while Pending. It can also be rejected while Accepting if no sale
    /// was created and the claim started more than 30 seconds ago. For example, a claim made at
    /// 12:00:00 becomes rejectable at 12:00:31 but not at 12:00:20.
    /// </summary>
    private static bool IsRejectable(ExternalOrderRow r, DateTime now)
        => r.Status == "Pending" ||
           (r.Status == "Accepting" && r.SaleId is null && r.AcceptingSinceUtc is { } since && since < now - AcceptClaimStale);

    /// <summary>
    /// Rebuilds the accept result from the order's linked sale. It fails when the order has no
    /// SaleId or the sale can't be loaded. The alreadyAccepted flag tells the caller whether this
    /// call did the accepting.
    /// </summary>
    private async Task<Result<AcceptOrderResult>> ExistingAcceptResultAsync(ExternalOrderRow order, CancellationToken ct, bool alreadyAccepted = true)
    {
        var sale = order.SaleId is { } id ? await sales.GetByIdAsync(id, ct).ConfigureAwait(false) : null;
        return sale is null
            ? Result.Failure<AcceptOrderResult>(Error.Unexpected("Kabul edilmiş siparişin satışı bulunamadı."))
            : Result.Success(new AcceptOrderResult(order.Id, sale.Id, sale.OrderNo, sale.Number, sale.GrandTotal, order.PriceMismatch, order.PaymentStatus, order.PaymentType, alreadyAccepted, order.CollectionPending));
    }

    public async Task<Result<AcceptOrderResult>> AcceptAsync(Guid orderId, int? prepMinutes, CancellationToken ct = default)
    {
        // A null prepMinutes passes this check and falls back to the branch default later. Only
        // explicit values outside 3 to 240 minutes are rejected.
        if (prepMinutes is < 3 or > 240)
        {
            return Result.Failure<AcceptOrderResult>(Error.Validation("Hazırlık süresi 3-240 dk arasında olmalı."));
        }

        ExternalOrderRow order;
        PlatformOrder platform;
        Dictionary<string, Guid> map;
        int prep;
        // First stage, read-only: validate the order and resolve mappings, then roll back before
        // any write happens.
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var found = await store.GetOrderAsync(orderId, ct).ConfigureAwait(false);
            // An order from another branch or platform is reported as not found rather than
            // forbidden.
            if (found is null || found.BranchId != session.BranchId || found.Platform != channel.Platform)
            {
                return Result.Failure<AcceptOrderResult>(new Error("not_found", "Sipariş bulunamadı."));
            }

            order = found;
            // Accepting an already accepted order is idempotent: it returns the existing sale
            // instead of an error.
            if (order.Status == "Accepted")
            {
                return await ExistingAcceptResultAsync(order, ct).ConfigureAwait(false);
            }

            if (order.Status is "Rejected" or "Cancelled")
            {
                var text = order.Status == "Cancelled" ? "Sipariş iptal edilmiş; kabul edilemez." : "Sipariş reddedilmiş; kabul edilemez.";
                return Result.Failure<AcceptOrderResult>(Error.Conflict(text));
            }

            // Acceptance works from the protected raw body, not the stored item summary. A null
            // parse result fails the request as unprocessable.
            var parsed = channel.ParseOrder(protector.Unprotect(order.RawBody));
            if (parsed is null)
            {
                return Result.Failure<AcceptOrderResult>(Error.Unprocessable("Sipariş gövdesi okunamadı (saklama süresi dolmuş olabilir)."));
            }

            platform = parsed;
            map = await store.ResolveMappingsAsync(channel.Platform, platform.Lines.Where(l => l.RemoteCode is not null).Select(l => l.RemoteCode!).Distinct().ToList(), ct).ConfigureAwait(false);
            var unmapped = platform.Lines.Where(l => l.RemoteCode is null || !map.ContainsKey(l.RemoteCode)).ToList();
            // Unmapped lines block acceptance only when no sale exists yet. A previous attempt
            // that already created the sale can finish even if a mapping was removed since.
            if (unmapped.Count > 0 && order.SaleId is null)
            {
                return Result.Failure<AcceptOrderResult>(new Error(
                    "unmapped_products",
                    "Eşleşmeyen ürün var; önce ürünleri eşleştirin ya da siparişi reddedin.",
                    new Dictionary<string, object?> { ["products"] = unmapped.Select(l => new UnmappedProductDto(l.RemoteCode, l.Name)).ToList() }));
            }

            var options = await channel.GetBranchOptionsAsync(session.BranchId, ct).ConfigureAwait(false);
            prep = prepMinutes ?? options.PrepMinutes;
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }

        bool claimed;
        // Second stage: the claim is committed in its own transaction so concurrent accept or
        // reject calls see it at once.
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            claimed = await store.TryClaimForAcceptAsync(order.Id, Now, AcceptClaimStale, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Losing the claim means another caller holds it or the order changed state. The order is
        // re-read so a finished acceptance still returns success.
        if (!claimed)
        {
            await uow.BeginAsync(ct: ct).ConfigureAwait(false);
            try
            {
                var current = await store.GetOrderAsync(order.Id, ct).ConfigureAwait(false);
                if (current?.Status == "Accepted")
                {
                    return await ExistingAcceptResultAsync(current, ct).ConfigureAwait(false);
                }

                // A null current order, or any status besides Accepted, Cancelled and Rejected, is
                // reported as an accept still in progress.
                var text = current?.Status switch
                {
                    "Cancelled" => "Sipariş iptal edilmiş; kabul edilemez.",
                    "Rejected" => "Sipariş reddedilmiş; kabul edilemez.",
                    _ => "Kabul işlemi sürüyor; birkaç saniye sonra tekrar deneyin.",
                };
                return Result.Failure<AcceptOrderResult>(Error.Conflict(text));
            }
            finally
            {
                await uow.RollbackAsync().ConfigureAwait(false);
            }
        }

        // Third stage. From here on, any exception is logged and the claim is released so the
        // order can be retried.
        try
        {
            // Checked before creating the sale. A platform cancellation moves the claimed order
            // out of Accepting without a sale instead of releasing the claim.
            if (await PlatformCancelledDuringAcceptAsync(order.Id, ct).ConfigureAwait(false))
            {
                return Result.Failure<AcceptOrderResult>(Error.Conflict(PlatformCancelledMessage));
            }

            // The SaleId read in the first stage lets a retried accept reuse the sale created by
            // an earlier attempt.
            var saleId = order.SaleId;
            if (saleId is null)
            {
                var created = await CreateSaleAsync(order, platform, map, prep, ct).ConfigureAwait(false);
                if (created.IsFailure)
                {
                    // The claim is released only when sale creation returns a failure result;
                    // thrown exceptions reach the outer catch, which releases it there.
                    await ReleaseClaimAsync(order.Id).ConfigureAwait(false);
                    return Result.Failure<AcceptOrderResult>(created.Error);
                }

                saleId = created.Value;
            }

            var collectionPending = false;
            // Checked again before payment because creating the sale can take long enough for the
            // platform to cancel in between.
            if (platform.IsPaid)
            {
                if (await PlatformCancelledDuringAcceptAsync(order.Id, ct).ConfigureAwait(false))
                {
                    return Result.Failure<AcceptOrderResult>(Error.Conflict(PlatformCancelledMessage));
                }

                var collected = await TryCollectOnlinePaymentAsync(saleId.Value, platform.Token, ct).ConfigureAwait(false);
                // A failed collection does not stop acceptance. The order is accepted with
                // CollectionPending set and a warning is logged.
                if (collected.IsFailure)
                {
                    collectionPending = true;
                    logger.LogWarning("{OrderId} {Platform} siparişi tahsilatsız kabul edilecek ({Code}): {Reason}", order.Id, channel.DisplayName, collected.Error.Code, collected.Error.Message);
                }
            }

            await uow.BeginAsync(ct: ct).ConfigureAwait(false);
            try
            {
                // Marking the order accepted and enqueueing the accept command share one
                // transaction, so an accepted order always has its accept command queued. A false
                // result leaves the claim in place and returns a conflict.
                if (!await store.MarkAcceptedAsync(order.Id, session.UserId, Now, collectionPending, ct).ConfigureAwait(false))
                {
                    await uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<AcceptOrderResult>(Error.Conflict("Sipariş kabul sırasında platform tarafından iptal edildi; satış iptal akışıyla kapatılacak."));
                }

                // The accept command carries the effective prep time and the platform's remote
                // order id for delivery.
                var acceptPayload = JsonSerializer.Serialize(new { prepMinutes = prep, remoteOrderId = order.RemoteOrderId });
                await store.EnqueueCommandAsync(Id("cmd-accept", platform.Token), order.BranchId, order.Id, "accept", acceptPayload, Now, session.UserId, ct).ConfigureAwait(false);
                await uow.CommitAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }

            logger.LogInformation("{UserId} kullanıcısı {OrderId} {Platform} siparişini kabul etti (satış {SaleId}).", session.UserId, order.Id, channel.DisplayName, saleId);

            // The final re-read returns the committed sale data with alreadyAccepted set to false.
            // The non-null assertion assumes the just-marked order still exists.
            await uow.BeginAsync(ct: ct).ConfigureAwait(false);
            try
            {
                var accepted = await store.GetOrderAsync(order.Id, ct).ConfigureAwait(false);
                return await ExistingAcceptResultAsync(accepted!, ct, alreadyAccepted: false).ConfigureAwait(false);
            }
            finally
            {
                await uow.RollbackAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{OrderId} {Platform} siparişi kabul edilemedi.", order.Id, channel.DisplayName);
            await ReleaseClaimAsync(order.Id).ConfigureAwait(false);
            return Result.Failure<AcceptOrderResult>(Error.Unexpected("Sipariş kabul edilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Always uses CancellationToken.None so the claim is released even after the caller's token
    /// was cancelled. Any error is swallowed after a rollback so it does not hide the original
    /// failure.
    /// </summary>
    private async Task ReleaseClaimAsync(Guid orderId)
    {
        try
        {
            await uow.BeginAsync(ct: CancellationToken.None).ConfigureAwait(false);
            await store.ReleaseClaimAsync(orderId, Now, CancellationToken.None).ConfigureAwait(false);
            await uow.CommitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Converts the parsed platform lines into cart lines, creates the sale, then records the sale
    /// total on the order. Callers only reach this with SaleId null, which AcceptAsync allows only
    /// after confirming every line's remote code is mapped, so the map lookup cannot miss.
    /// </summary>
    private async Task<Result<Guid>> CreateSaleAsync(ExternalOrderRow order, PlatformOrder platform, Dictionary<string, Guid> map, int prepMinutes, CancellationToken ct)
    {
        var lines = new List<CartLineDto>(platform.Lines.Count);
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            foreach (var line in platform.Lines)
            {
                var product = await products.GetByIdAsync(map[line.RemoteCode!], ct).ConfigureAwait(false);
                // A mapping can point to a product that no longer exists, which fails the whole
                // sale with an unprocessable error.
                if (product is null)
                {
                    return Result.Failure<Guid>(Error.Unprocessable($"'{line.Name}' için eşleşen ürün bulunamadı; eşleştirmeyi güncelleyin."));
                }

                // The unit price is adjusted so that the quantity times the price rounds back to
                // the platform's paid line amount.
                var unitPrice = ExactUnitPrice(line.PaidPrice, line.Quantity);
                var opts = new List<string>();
                if (line.Toppings.Count > 0)
                {
                    // Toppings and the comment are merged into one free-text field. For example,
                    // toppings [cheese, olives] with comment "no salt" give "+ cheese, olives | no
                    // salt".
                    opts.Add("+ " + string.Join(", ", line.Toppings));
                }

                if (line.Comment is not null)
                {
                    opts.Add(line.Comment);
                }

                var extra = opts.Count == 0 ? null : string.Join(" | ", opts);
                // The combined text is cut to its first 200 characters without any marker.
                if (extra?.Length > 200)
                {
                    extra = extra[..200];
                }

                // Lines carry a zero discount because the paid price already includes any platform
                // discount.
                lines.Add(new CartLineDto(product.Id, product.UnitId, product.TaxId, product.Name, unitPrice, line.Quantity, 0m, extra));
            }
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }

        // Delivery orders get the Delivery destination and all others TakeAway. Prepaid versus
        // OnHandover follows the platform's paid flag.
        var destination = platform.IsDelivery ? "Delivery" : "TakeAway";
        // For OwnDelivery orders the customer phone is withheld from the sale, and a delivery
        // address is stored only for VendorDelivery orders.
        var withCourier = platform.OrderType == "OwnDelivery";
        var spec = SaleOrderSpec.CreatePlatform(
            channel.Platform, platform.Token,
            destination, platform.IsPaid ? "Prepaid" : "OnHandover",
            promisedReadyAtUtc: Now.AddMinutes(prepMinutes),
            customerName: platform.CustomerName,
            customerPhone: withCourier ? null : platform.CustomerPhone,
            deliveryAddress: platform.OrderType == "VendorDelivery" ? platform.Address : null,
            deliveryNote: platform.CustomerComment);
        if (spec.IsFailure)
        {
            return Result.Failure<Guid>(spec.Error);
        }

        // The sale note is the source app (or the channel name) followed by the short code, or the
        // full code if there is none. Trim removes the trailing space when neither code exists.
        var source = $"{platform.SourceApp ?? channel.DisplayName} {(platform.ShortCode ?? platform.Code ?? string.Empty)}".Trim();
        // The sale id comes from Id with the "sale" purpose and the platform token.
        var created = await appender.CreatePlatformOrderAsync(spec.Value, lines, Id("sale", platform.Token), "main", note: source, ct: ct).ConfigureAwait(false);
        if (created.IsFailure)
        {
            return Result.Failure<Guid>(created.Error);
        }

        var saleId = created.Value.SaleId;
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // A sale that can't be read back records a total of 0, which will usually be flagged
            // as a mismatch.
            var total = (await sales.GetByIdAsync(saleId, ct).ConfigureAwait(false))?.GrandTotal ?? 0m;
            // Differences up to one cent are tolerated: a 100.00 sale against a 100.01 basis is
            // not a mismatch, but against 100.02 it is.
            var mismatch = Math.Abs(total - platform.MismatchBasis) > 0.01m;
            await store.SetSaleAsync(order.Id, saleId, total, mismatch, Now, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        return Result.Success(saleId);
    }

    /// <summary>Sipariş platformda iptal edildiyse satışsız kabul talebini iptal eder ve <c>true</c> döner.</summary>
    private async Task<bool> PlatformCancelledDuringAcceptAsync(Guid orderId, CancellationToken ct)
    {
        // Runs in its own unit of work. When the order is cancelled, the Accepting claim is ended
        // without a sale and committed, so the caller can return without releasing the claim.
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            if (!await store.IsPlatformCancelledAsync(orderId, ct).ConfigureAwait(false))
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return false;
            }

            await store.CancelAcceptingWithoutSaleAsync(orderId, Now, null, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Turns exceptions from collection into a failure result so acceptance can continue with
    /// collection pending. Cancellation is rethrown so the request still aborts.
    /// </summary>
    private async Task<Result<bool>> TryCollectOnlinePaymentAsync(Guid saleId, string token, CancellationToken ct)
    {
        try
        {
            var remaining = await CollectOnlinePaymentAsync(saleId, token, ct).ConfigureAwait(false);
            return remaining.IsSuccess
                ? Result.Success(true)
                : Result.Failure<bool>(remaining.Error);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Rolls back before building the failure result so the later MarkAccepted stage can
            // begin its own unit of work.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected($"Tahsilat sırasında beklenmeyen hata ({ex.GetType().Name})."));
        }
    }

    /// <summary>
    /// Pays the sale's open balance with the channel's online payment method. The balance and
    /// method are read first in a short transaction, then the payment goes through the close-sale
    /// service.
    /// </summary>
    private async Task<Result<bool>> CollectOnlinePaymentAsync(Guid saleId, string token, CancellationToken ct)
    {
        Guid onlineMethodId;
        decimal remaining;
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var sale = await sales.GetByIdAsync(saleId, ct).ConfigureAwait(false);
            if (sale is null)
            {
                return Result.Failure<bool>(new Error("not_found", "Satış bulunamadı."));
            }

            // Remaining is the grand total minus what is already paid. An amount of 0.005 or less
            // counts as settled, so 100.00 against a paid 99.996 skips payment.
            remaining = sale.GrandTotal - sale.PaidTotal;
            if (sale.Status != SaleStatus.Open || remaining <= 0.005m)
            {
                return Result.Success(true);
            }

            // The payment method for the channel is looked up or created, and committed before the
            // payment runs.
            onlineMethodId = await store.EnsurePaymentMethodAsync(channel.PaymentMethodCode, channel.PaymentMethodName, Now, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // The whole remaining balance is paid as one Voucher-kind payment tied to the channel's
        // method. The requestId comes from Id with the "pay" purpose and the order token.
        var payment = await closer.ExecuteAsync(
            saleId,
            [new PaymentDto(PaymentMethod.Voucher, remaining, 0m, null, PaymentMethodId: onlineMethodId)],
            ct,
            requestId: Id("pay", token)).ConfigureAwait(false);
        return payment.IsFailure
            ? Result.Failure<bool>(payment.Error)
            : Result.Success(true);
    }

    /// <summary>
    /// Siparişi kanalın geçerli sebeplerinden biriyle reddeder ve platforma gönderilecek "reject" komutunu kuyruğa ekler.
    /// </summary>
    public async Task<Result<bool>> RejectAsync(Guid orderId, string reason, string? message, CancellationToken ct = default)
    {
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // As in AcceptAsync, an order from another branch or platform is reported as not
            // found.
            var order = await store.GetOrderAsync(orderId, ct).ConfigureAwait(false);
            if (order is null || order.BranchId != session.BranchId || order.Platform != channel.Platform)
            {
                return await FailAsync<bool>(new Error("not_found", "Sipariş bulunamadı."), ct).ConfigureAwait(false);
            }

            // İdempotent: zaten reddedilmişse başarı döner.
            if (order.Status == "Rejected")
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(true);
            }

            // This is the same rule that decides whether the listing offers reject reasons, so the
            // UI and this check agree.
            if (!IsRejectable(order, Now))
            {
                return await FailAsync<bool>(Error.Conflict("Yalnız bekleyen ya da kabulü yarım kalmış (satışsız) sipariş reddedilebilir."), ct).ConfigureAwait(false);
            }

            var options = await channel.GetBranchOptionsAsync(order.BranchId, ct).ConfigureAwait(false);
            var valid = channel.RejectReasonsFor(order.OrderType, order.IsTest, options);
            // Reason codes must match one of the channel's valid codes exactly; the comparison is
            // ordinal and case-sensitive.
            var chosen = valid.FirstOrDefault(r => string.Equals(r.Code, reason, StringComparison.Ordinal));
            if (chosen is null)
            {
                return await FailAsync<bool>(Error.Validation("Geçersiz ret sebebi; bu sipariş tipi için geçerli sebepleri kullanın."), ct).ConfigureAwait(false);
            }

            // A blank message becomes null. The 200-character limit applies after trimming, so
            // surrounding spaces don't count.
            var msg = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
            if (msg?.Length > 200)
            {
                return await FailAsync<bool>(Error.Validation("Ret mesajı en fazla 200 karakter olabilir."), ct).ConfigureAwait(false);
            }

            // The store re-checks the order's state with the claim window when writing. A false
            // result means another caller changed the order after it was read here.
            if (!await store.MarkRejectedAsync(order.Id, chosen.Code, msg, Now, AcceptClaimStale, ct).ConfigureAwait(false))
            {
                return await FailAsync<bool>(Error.Conflict("Sipariş durumu değişti; yenileyip tekrar deneyin."), ct).ConfigureAwait(false);
            }

            var rejectPayload = JsonSerializer.Serialize(new { reasonCode = chosen.Code, message = msg });
            // The reject command is queued in the same transaction as the status change, so a
            // committed rejection always has its command.
            await store.EnqueueCommandAsync(Id("cmd-reject", order.Token), order.BranchId, order.Id, "reject", rejectPayload, Now, session.UserId, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation("{UserId} kullanıcısı {OrderId} {Platform} siparişini reddetti; sebep {Reason}.", session.UserId, order.Id, channel.DisplayName, chosen.Code);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{OrderId} {Platform} siparişi reddedilemedi.", orderId, channel.DisplayName);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected("Sipariş reddedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Rolls back the current unit of work before returning the error, so early exits inside a
    /// transaction don't leave it open.
    /// </summary>
    private async Task<Result<T>> FailAsync<T>(Error error, CancellationToken ct)
    {
        await uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<T>(error);
    }

    public async Task<Result<IReadOnlyList<MappingDto>>> ListMappingsAsync(CancellationToken ct = default)
    {
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var rows = await store.ListMappingsAsync(channel.Platform, ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<MappingDto>>(rows.Select(m => new MappingDto(m.Id, m.RemoteCode, m.ProductId, m.ProductName)).ToList());
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    public async Task<Result<IReadOnlyList<UnmappedProductDto>>> ListUnmappedAsync(CancellationToken ct = default)
    {
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // Scans at most 200 Pending or Accepting orders of this branch, so unmapped codes from
            // older or other-status orders are not listed.
            var rows = await store.ListOrdersAsync(channel.Platform, session.BranchId, ["Pending", "Accepting"], 200, ct).ConfigureAwait(false);
            var items = rows.SelectMany(r => ParseItems(r.ItemsJson)).ToList();
            var codes = items.Where(i => i.RemoteCode is not null).Select(i => i.RemoteCode!).Distinct().ToList();
            var map = await store.ResolveMappingsAsync(channel.Platform, codes, ct).ConfigureAwait(false);

            var unmapped = items.Where(i => i.RemoteCode is null || !map.ContainsKey(i.RemoteCode))
                .GroupBy(i => i.RemoteCode ?? "\0" + i.Name)
                .Select(g => new UnmappedProductDto(g.First().RemoteCode, g.First().Name))
                .ToList();
            return Result.Success<IReadOnlyList<UnmappedProductDto>>(unmapped);
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    public async Task<Result<MappingDto>> UpsertMappingAsync(string remoteCode, Guid productId, CancellationToken ct = default)
    {
        // The code is trimmed first, so a null or all-space code fails as empty and the
        // 200-character limit applies to the trimmed value.
        var code = remoteCode?.Trim();
        if (string.IsNullOrEmpty(code) || code.Length > 200)
        {
            return Result.Failure<MappingDto>(Error.Validation("Platform ürün kodu zorunlu (en fazla 200 karakter)."));
        }

        if (productId == Guid.Empty)
        {
            return Result.Failure<MappingDto>(Error.Validation("Ürün seçilmeli."));
        }

        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // The product is checked before the upsert so a missing product gives a
            // validation-style error rather than a store failure.
            if (!await store.ProductExistsAsync(productId, ct).ConfigureAwait(false))
            {
                return await FailAsync<MappingDto>(Error.Unprocessable("Ürün bulunamadı."), ct).ConfigureAwait(false);
            }

            var row = await store.UpsertMappingAsync(channel.Platform, code, productId, session.UserId, Now, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new MappingDto(row.Id, row.RemoteCode, row.ProductId, row.ProductName));
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<Result<bool>> DeleteMappingAsync(Guid id, CancellationToken ct = default)
    {
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // A false result is reported as not found. The store receives the platform, user and
            // time along with the id.
            if (!await store.DeleteMappingAsync(channel.Platform, id, session.UserId, Now, ct).ConfigureAwait(false))
            {
                return await FailAsync<bool>(new Error("not_found", "Eşleştirme bulunamadı."), ct).ConfigureAwait(false);
            }

            await uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(true);
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Maps known sync statuses to display labels; any other status is shown unchanged.
    /// </summary>
    private static string StatusLabel(string status) => status switch
    {
        "sent" => "Gönderildi",
        "pending" => "Bekliyor",
        "failed" => "Hata",
        "skipped" => "Atlandı",
        _ => status,
    };

    private static ProductAvailabilityDto ToDto(ExternalAvailabilityRow a)
        => new(a.RemoteCode, a.ProductId, a.ProductName, a.Available, a.Status, StatusLabel(a.Status), a.Attempts, a.LastError, a.SyncedAtUtc);

    /// <summary>
    /// Queues an availability change on the platform for every code mapped to the product, in the
    /// session's branch. It returns the product's availability rows as they stand after queuing.
    /// </summary>
    public async Task<Result<IReadOnlyList<ProductAvailabilityDto>>> SetProductAvailabilityAsync(Guid productId, bool available, CancellationToken ct = default)
    {
        if (productId == Guid.Empty)
        {
            return Result.Failure<IReadOnlyList<ProductAvailabilityDto>>(Error.Validation("Ürün seçilmeli."));
        }

        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            if (!await store.ProductExistsAsync(productId, ct).ConfigureAwait(false))
            {
                return await FailAsync<IReadOnlyList<ProductAvailabilityDto>>(Error.Unprocessable("Ürün bulunamadı."), ct).ConfigureAwait(false);
            }

            var codes = await store.ListMappingCodesForProductAsync(channel.Platform, productId, ct).ConfigureAwait(false);
            // A product with no mapped code has nothing to send, so the call fails with a conflict
            // and nothing is queued.
            if (codes.Count == 0)
            {
                return await FailAsync<IReadOnlyList<ProductAvailabilityDto>>(Error.Conflict($"Bu ürün {channel.DisplayName} üzerinde eşleşmemiş; önce ürünü eşleştirin."), ct).ConfigureAwait(false);
            }

            foreach (var code in codes)
            {
                await store.EnqueueAvailabilityAsync(channel.Platform, session.BranchId, code, productId, available, session.UserId, Now, ct).ConfigureAwait(false);
            }

            // Rows are read inside the same transaction before commit, so the result already
            // includes the entries just queued.
            var rows = await store.ListAvailabilityForProductAsync(channel.Platform, session.BranchId, productId, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation("{UserId} kullanıcısı {ProductId} ürününü {Platform} üzerinde {State} yaptı ({Count} kod).", session.UserId, productId, channel.DisplayName, available ? "açık" : "kapalı", codes.Count);
            return Result.Success<IReadOnlyList<ProductAvailabilityDto>>(rows.Select(ToDto).ToList());
        }
        catch
        {
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<Result<IReadOnlyList<ProductAvailabilityDto>>> GetProductAvailabilityAsync(Guid productId, CancellationToken ct = default)
    {
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var rows = await store.ListAvailabilityForProductAsync(channel.Platform, session.BranchId, productId, ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<ProductAvailabilityDto>>(rows.Select(ToDto).ToList());
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    public async Task<Result<IReadOnlyList<ProductAvailabilityDto>>> ListAvailabilityAsync(CancellationToken ct = default)
    {
        await uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var rows = await store.ListAvailabilityAsync(channel.Platform, session.BranchId, ct).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<ProductAvailabilityDto>>(rows.Select(ToDto).ToList());
        }
        finally
        {
            await uow.RollbackAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Birim fiyatı platformun ödenen tutarına tam toplatır: önce 4 ondalığa yuvarlanmış tutar/adet denenir, olmazsa
    /// 0,0001 adımlarla adet * birim = tutar olan en yakın birim aranır; hiçbiri tutmazsa 4 ondalıklı değer döner.
    /// </summary>
    internal static decimal ExactUnitPrice(decimal paidPrice, decimal quantity)
    {
        static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        var target = R2(paidPrice);
        // Example: paid 10.00 for 3 gives 3.3333, and 3.3333 × 3 = 9.9999 rounds to 10.00, so it
        // is returned at once.
        var suggested = Math.Round(paidPrice / quantity, 4, MidpointRounding.AwayFromZero);
        if (R2(suggested * quantity) == target)
        {
            return suggested;
        }

        // The search covers 500 steps of 0.0001 on each side, a band of ±0.05, trying the higher
        // candidate first at each step.
        for (var step = 1; step <= 500; step++)
        {
            foreach (var candidate in new[] { suggested + (step * 0.0001m), suggested - (step * 0.0001m) })
            {
                // Negative candidates are skipped, so a small suggested price only searches upward
                // once the lower side drops below zero.
                if (candidate >= 0m && R2(candidate * quantity) == target)
                {
                    return candidate;
                }
            }
        }

        // Reached when no candidate matches. For example, paid 1.00 for 300 suggests 0.0033 (total
        // 0.99); every candidate totals a multiple of 0.03, which never rounds to 1.00, so 0.0033
        // is returned.
        return suggested;
    }

    /// <summary>
    /// Holds one item read from the stored item JSON; Options holds its string toppings or null
    /// when the property is absent.
    /// </summary>
    private sealed record ParsedItem(string Name, decimal Quantity, decimal PaidPrice, string? RemoteCode, string? Comment, List<string>? Options);
}
