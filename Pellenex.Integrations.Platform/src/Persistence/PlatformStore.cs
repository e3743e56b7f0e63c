/*
 * Persists a delivery platform's orders for the session tenant and moves them between the statuses
 * Pending, Accepting, Accepted, Rejected, Cancelled and Failed. Each move is a single conditional
 * UPDATE whose WHERE clause acts as a compare-and-set guard, so the affected-row count tells the
 * caller whether its transition won. Alongside the orders it keeps two retry queues, outbound
 * order commands and product availability changes; each row carries a status, an attempt count and
 * a next-attempt time, which callers read with the List methods and write back with the Update
 * methods. It also maps remote product codes to products and finds or creates payment methods.
 * Every statement goes through Cmd onto the unit of work's connection and transaction and binds
 * the tenant id as @T, while the guards let an accept run TryClaimForAcceptAsync, then
 * SetSaleAsync, then MarkAcceptedAsync, with ReleaseClaimAsync returning an unsold claim to
 * Pending.
 */
#nullable enable
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Dapper;

namespace Pellenex.Integrations.Platform.Persistence;

/// <summary>
/// Yemek platformu entegrasyonunun veri katmanı: dış siparişler, sipariş komut kuyruğu, ürün eşlemeleri ve
/// ürün durumu (satışa açık/kapalı) kuyruğu. Tüm sorgular oturumdaki kiracıya (<see cref="ITenantContext"/>) göre
/// süzülür, iş biriminin (<see cref="IUnitOfWork"/>) bağlantı ve işlemini kullanır; silinmiş satırlar
/// (<c>is_deleted</c>) dışarıda kalır.</summary>
public sealed class PlatformStore
{
    /// <summary>
    /// Supplies the connection and transaction for every statement. Nothing in this class opens,
    /// commits or disposes them, so the caller owns the transaction boundary.
    /// </summary>
    private readonly IUnitOfWork uow;
    private readonly ITenantContext tenant;

    /// <summary>Sorgularda ortak kullanılan SELECT kolon listeleri.</summary>
    private const string OrderColumns = @"
id AS Id, branch_id AS BranchId, platform AS Platform, token AS Token, platform_code AS PlatformCode, short_code AS ShortCode,
remote_order_id AS RemoteOrderId, order_type AS OrderType, status AS Status, is_test AS IsTest, is_preorder AS IsPreorder,
payment_status AS PaymentStatus, payment_type AS PaymentType, customer_name AS CustomerName,
customer_phone_masked AS CustomerPhoneMasked, comment AS Comment, items_json::text AS ItemsJson, price_json::text AS PriceJson,
platform_total AS PlatformTotal, sale_total AS SaleTotal, price_mismatch AS PriceMismatch, expiry_utc AS ExpiryUtc,
received_at_utc AS ReceivedAtUtc, event_seq AS EventSeq, sale_id AS SaleId, accepting_since_utc AS AcceptingSinceUtc,
accepted_at_utc AS AcceptedAtUtc, accepted_by AS AcceptedBy, reject_reason AS RejectReason, reject_message AS RejectMessage,
rejected_at_utc AS RejectedAtUtc, platform_status AS PlatformStatus, platform_cancelled_at_utc AS PlatformCancelledAtUtc,
cancel_applied AS CancelApplied, cancel_warning AS CancelWarning, closed_at_utc AS ClosedAtUtc, raw_body AS RawBody,
raw_purged_at_utc AS RawPurgedAtUtc,
(collection_pending AND EXISTS (SELECT 1 FROM sales sl WHERE sl.id = external_orders.sale_id AND sl.tenant_id = external_orders.tenant_id
   AND sl.is_deleted = false AND sl.status = 'Open')) AS CollectionPending,
failure_message AS FailureMessage, source_app AS SourceApp";
    /// <summary>
    /// Uses alias c for external_order_commands and o for external_orders, so any query that
    /// selects these columns must join the order row. OrderToken comes from that join.
    /// </summary>
    private const string CommandColumns = @"
c.id AS Id, c.branch_id AS BranchId, c.order_id AS OrderId, c.kind AS Kind, c.request_json::text AS RequestJson, c.status AS Status,
c.attempts AS Attempts, c.next_attempt_at_utc AS NextAttemptAtUtc, c.last_error AS LastError, c.posted_at_utc AS PostedAtUtc,
c.finished_at_utc AS FinishedAtUtc, c.created_at_utc AS CreatedAtUtc, o.token AS OrderToken";
    /// <summary>
    /// Needs alias a for external_product_availability and p for products. ProductName is null when
    /// the LEFT JOIN finds no product with the same id and tenant, and the queue row itself is
    /// still returned.
    /// </summary>
    private const string AvailabilityColumns = @"
a.id AS Id, a.branch_id AS BranchId, a.platform AS Platform, a.remote_code AS RemoteCode, a.product_id AS ProductId,
p.name AS ProductName, a.available AS Available, a.status AS Status, a.attempts AS Attempts,
a.next_attempt_at_utc AS NextAttemptAtUtc, a.last_error AS LastError, a.synced_at_utc AS SyncedAtUtc, a.updated_at_utc AS UpdatedAtUtc";

    /// <summary>
    /// Holds only these two references. Because Cmd reads uow.Transaction on each call, the same
    /// instance follows whatever transaction the unit of work currently exposes.
    /// </summary>
    public PlatformStore(IUnitOfWork uow, ITenantContext tenant) { this.uow = uow; this.tenant = tenant; }

    /// <summary>
    /// Every statement is built here. uow.Transaction is read at call time and attached, so
    /// statements issued after the caller begins a transaction take part in it. ct is passed to
    /// Dapper so cancellation reaches the database call, and a null p sends the SQL without
    /// parameters.
    /// </summary>
    private CommandDefinition Cmd(string sql, object? p = null, CancellationToken ct = default) =>
        new(sql, p, transaction: uow.Transaction, cancellationToken: ct);

    /// <summary>Yeni siparişi yazar; aynı (kiracı, platform, token) zaten varsa hiçbir şey yazmaz ve <c>false</c> döner.</summary>
    public async Task<bool> InsertOrderIfNewAsync(ExternalOrderRow o, DateTime nowUtc, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
INSERT INTO external_orders
  (id, tenant_id, branch_id, platform, token, platform_code, short_code, remote_order_id, order_type, status, is_test, is_preorder,
   payment_status, payment_type, customer_name, customer_phone_masked, comment, items_json, price_json, platform_total,
   price_mismatch, expiry_utc, received_at_utc, event_seq, raw_body, source_app,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @T, @BranchId, @Platform, @Token, @PlatformCode, @ShortCode, @RemoteOrderId, @OrderType, 'Pending', @IsTest, @IsPreorder,
   @PaymentStatus, @PaymentType, @CustomerName, @CustomerPhoneMasked, @Comment, @ItemsJson::jsonb, @PriceJson::jsonb, @PlatformTotal,
   false, @ExpiryUtc, @ReceivedAtUtc, @EventSeq, @RawBody, @SourceApp,
   @Now, NULL, @Now, NULL, 0, false)
ON CONFLICT (tenant_id, platform, token) WHERE is_deleted = false DO NOTHING;",
            new { o.Id, T = tenant.TenantId, o.BranchId, o.Platform, o.Token, o.PlatformCode, o.ShortCode, o.RemoteOrderId, o.OrderType,
                o.IsTest, o.IsPreorder, o.PaymentStatus, o.PaymentType, o.CustomerName, o.CustomerPhoneMasked, o.Comment,
                o.ItemsJson, o.PriceJson, o.PlatformTotal, o.ExpiryUtc, o.ReceivedAtUtc, o.EventSeq, o.RawBody, o.SourceApp, Now = nowUtc }, ct)).ConfigureAwait(false) > 0;

    /// <summary>
    /// Returns null when the id is unknown, soft-deleted or owned by another tenant. Through
    /// OrderColumns, CollectionPending is the stored flag ANDed with a live check on the linked
    /// sale. It reads true only while that sale exists for the same tenant, is not deleted and has
    /// status 'Open', so once the sale leaves 'Open' the order reports false without any write.
    /// </summary>
    public Task<ExternalOrderRow?> GetOrderAsync(Guid id, CancellationToken ct = default) =>
        uow.Connection.QuerySingleOrDefaultAsync<ExternalOrderRow>(Cmd("SELECT " + OrderColumns + " FROM external_orders WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId }, ct));

    /// <summary>Siparişi platform ve token ile bulur.</summary>
    public Task<ExternalOrderRow?> GetOrderByTokenAsync(string platform, string token, CancellationToken ct = default) =>
        uow.Connection.QuerySingleOrDefaultAsync<ExternalOrderRow>(Cmd("SELECT " + OrderColumns + " FROM external_orders WHERE tenant_id = @T AND platform = @P AND token = @Token AND is_deleted = false;",
            new { T = tenant.TenantId, P = platform, Token = token }, ct));

    public async Task<IReadOnlyList<ExternalOrderRow>> ListOrdersAsync(string platform, Guid branchId,
        IReadOnlyCollection<string> statuses, int limit, CancellationToken ct = default)
    {
        return (await uow.Connection.QueryAsync<ExternalOrderRow>(Cmd(@"
SELECT " + OrderColumns + @" FROM external_orders
WHERE tenant_id = @T AND platform = @P AND branch_id = @B AND is_deleted = false
  AND (@NoFilter OR status = ANY(@Statuses))
ORDER BY received_at_utc DESC LIMIT @Limit;",
            new { T = tenant.TenantId, P = platform, B = branchId, NoFilter = statuses is null || statuses.Count == 0,
                Statuses = (statuses ?? Array.Empty<string>()).ToArray(), Limit = limit }, ct)).ConfigureAwait(false)).AsList();
    }

    /// <summary>Atomik kabul kilidi: Pending (veya bayatlamış Accepting) → Accepting. Eşzamanlı iki denemeden
    /// yalnız biri <c>true</c> alır.</summary>
    public async Task<bool> TryClaimForAcceptAsync(Guid id, DateTime nowUtc, TimeSpan staleAfter, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Accepting', accepting_since_utc = @Now, updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND is_deleted = false
  AND (status = 'Pending' OR (status = 'Accepting' AND accepting_since_utc < @Stale));",
            new { Id = id, T = tenant.TenantId, Now = nowUtc, Stale = nowUtc - staleAfter }, ct)).ConfigureAwait(false) > 0;

    /// <summary>Kilidi bırakır: satışı açılmamış Accepting → Pending. <c>sale_id</c> doluysa dokunmaz.</summary>
    public Task ReleaseClaimAsync(Guid id, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Pending', accepting_since_utc = NULL, updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND status = 'Accepting' AND sale_id IS NULL AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, Now = nowUtc }, ct));

    /// <summary>Açılan satışı siparişe bağlar; platform iptali işaretliyse iptal yeniden uygulanmak üzere açılır.</summary>
    public Task SetSaleAsync(Guid id, Guid saleId, decimal saleTotal, bool mismatch, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET sale_id = @SaleId, sale_total = @Total, price_mismatch = @Mismatch, updated_at_utc = @Now,
  -- Kabul çalışırken iptal bayat claim diye uygulanmış olsa bile yeni açılan satış iptal akışına girer.
  cancel_applied = CASE WHEN platform_cancelled_at_utc IS NOT NULL THEN false ELSE cancel_applied END
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, SaleId = saleId, Total = saleTotal, Mismatch = mismatch, Now = nowUtc }, ct));

    /// <summary>Accepting → Accepted; yalnız satır gerçekten güncellendiyse <c>true</c>.</summary>
    public async Task<bool> MarkAcceptedAsync(Guid id, Guid? userId, DateTime nowUtc, bool collectionPending, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Accepted', accepted_at_utc = @Now, accepted_by = @User, accepting_since_utc = NULL, updated_at_utc = @Now,
  collection_pending = @Pending
WHERE id = @Id AND tenant_id = @T AND status = 'Accepting' AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, User = userId, Now = nowUtc, Pending = collectionPending }, ct)).ConfigureAwait(false) > 0;

    /// <summary>Pending ya da satışsız bayatlamış Accepting → Rejected; diğer durumlara dokunmaz.</summary>
    public async Task<bool> MarkRejectedAsync(Guid id, string reason, string? message, DateTime nowUtc, TimeSpan staleAfter, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Rejected', reject_reason = @Reason, reject_message = @Message, rejected_at_utc = @Now,
  closed_at_utc = @Now, updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND is_deleted = false
  AND (status = 'Pending' OR (status = 'Accepting' AND sale_id IS NULL AND accepting_since_utc < @Stale));",
            new { Id = id, T = tenant.TenantId, Reason = reason, Message = message, Now = nowUtc, Stale = nowUtc - staleAfter }, ct)).ConfigureAwait(false) > 0;

    /// <summary>Yalnız platform durumunu yazar.</summary>
    public Task SetPlatformStatusAsync(Guid id, string platformStatus, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(
            "UPDATE external_orders SET platform_status = @S, updated_at_utc = @Now WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, S = platformStatus, Now = nowUtc }, ct));

    /// <summary>Satışsız <c>Pending</c> → <c>Cancelled</c>, tek atomik UPDATE; yarışı kaybeden <c>false</c> alır.</summary>
    public async Task<bool> CancelPendingAsync(Guid id, string platformStatus, DateTime nowUtc, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Cancelled', platform_status = @S, platform_cancelled_at_utc = @Now, cancel_applied = true,
  closed_at_utc = @Now, updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND sale_id IS NULL AND status = 'Pending' AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, S = platformStatus, Now = nowUtc }, ct)).ConfigureAwait(false) > 0;

    /// <summary>Accepting/Accepted siparişte platform iptalini işaretler; sipariş durumu değişmez.</summary>
    public async Task<bool> FlagPlatformCancelDuringAcceptAsync(Guid id, string platformStatus, DateTime nowUtc, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET platform_status = @S, platform_cancelled_at_utc = COALESCE(platform_cancelled_at_utc, @Now), updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND status IN ('Accepting','Accepted') AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, S = platformStatus, Now = nowUtc }, ct)).ConfigureAwait(false) > 0;

    /// <summary>
    /// Answers from the stored timestamp alone, so an order marked by CancelPendingAsync,
    /// FlagPlatformCancelDuringAcceptAsync or MarkPlatformCancelledAsync reads true. An unknown or
    /// deleted order yields no row, which Dapper returns as the default false.
    /// </summary>
    public async Task<bool> IsPlatformCancelledAsync(Guid id, CancellationToken ct = default) =>
        await uow.Connection.ExecuteScalarAsync<bool>(Cmd(
            "SELECT platform_cancelled_at_utc IS NOT NULL FROM external_orders WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId }, ct)).ConfigureAwait(false);

    /// <summary>Platform iptali işaretli, satışsız Accepting → Cancelled; <paramref name="staleAfter"/> verilirse
    /// yalnız o kadar süredir bekleyen kilitler iptal edilir.</summary>
    public async Task<bool> CancelAcceptingWithoutSaleAsync(Guid id, DateTime nowUtc, TimeSpan? staleAfter, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Cancelled', cancel_applied = true, closed_at_utc = COALESCE(closed_at_utc, @Now), updated_at_utc = @Now,
  accepting_since_utc = NULL
WHERE id = @Id AND tenant_id = @T AND status = 'Accepting' AND sale_id IS NULL AND platform_cancelled_at_utc IS NOT NULL
  AND (@Stale::timestamp IS NULL OR accepting_since_utc < @Stale) AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, Now = nowUtc, Stale = staleAfter is {} s ? nowUtc - s : (DateTime?)null }, ct)).ConfigureAwait(false) > 0;

    /// <summary>
    /// Unlike the other cancel writers it has no status guard, so it records the signal whatever
    /// state the order is in. COALESCE keeps the first cancel time, so a repeated signal only
    /// refreshes platform_status. cancel_applied is left unchanged, which lets
    /// ListPendingCancelsAsync find a sold order whose cancel is still unapplied.
    /// </summary>
    public Task MarkPlatformCancelledAsync(Guid id, string platformStatus, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET platform_status = @S, platform_cancelled_at_utc = COALESCE(platform_cancelled_at_utc, @Now), updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, S = platformStatus, Now = nowUtc }, ct));

    /// <summary>Platformdan gelen iptal sinyalini uygular:
    /// <list type="bullet">
    /// <item>sipariş Rejected/Cancelled ve iptal zaten uygulanmışsa hiçbir şey yapılmaz</item>
    /// <item>satış yoksa önce Pending iptali denenir, olmazsa kabul sırasındaki iptal işareti, o da olmazsa yalnız platform durumu yazılır</item>
    /// <item>satış varsa platform iptali işaretlenir; satışa dokunulmaz</item>
    /// </list></summary>
    public async Task ApplyCancelSignalAsync(ExternalOrderRow order, string platformStatus, DateTime nowUtc, CancellationToken ct = default)
    {
        // order is a snapshot read by the caller. This check skips only an order that is already
        // Rejected or Cancelled with cancel_applied set, so a Rejected order with cancel_applied
        // false continues. The guarded UPDATEs below re-check status and sale_id against the
        // database.
        if ((order.Status == "Rejected" || order.Status == "Cancelled") && order.CancelApplied) return;
        // The sale test also uses the snapshot. If a sale was attached after the read,
        // CancelPendingAsync's sale_id IS NULL guard fails, and the flag step still marks the
        // order if it is Accepting or Accepted.
        if (order.SaleId is null)
        {
            // This is a short-circuit chain in which each step runs only if the previous one
            // changed no row. Example: for an order in Accepting, CancelPendingAsync updates 0
            // rows, FlagPlatformCancelDuringAcceptAsync updates 1 and sets
            // platform_cancelled_at_utc, and SetPlatformStatusAsync is skipped. For a Rejected
            // order without cancel_applied, both guarded steps fail and only platform_status is
            // written.
            if (!await CancelPendingAsync(order.Id, platformStatus, nowUtc, ct).ConfigureAwait(false)
                && !await FlagPlatformCancelDuringAcceptAsync(order.Id, platformStatus, nowUtc, ct).ConfigureAwait(false))
                await SetPlatformStatusAsync(order.Id, platformStatus, nowUtc, ct).ConfigureAwait(false);
        }
        else
        {
            // When a sale exists, the sale row is not touched here. The timestamp is set and
            // cancel_applied keeps its value; when that value is false, ListPendingCancelsAsync
            // keeps returning the order until SetCancelAppliedAsync marks it.
            await MarkPlatformCancelledAsync(order.Id, platformStatus, nowUtc, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Henüz uygulanmamış platform iptalleri: satışa bağlı olanlar ve bayatlamış satışsız Accepting siparişler.</summary>
    public async Task<IReadOnlyList<ExternalOrderRow>> ListPendingCancelsAsync(string platform, DateTime nowUtc, TimeSpan staleAfter, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<ExternalOrderRow>(Cmd(@"
SELECT " + OrderColumns + @" FROM external_orders
WHERE tenant_id = @T AND platform = @P AND is_deleted = false AND platform_cancelled_at_utc IS NOT NULL AND cancel_applied = false
  AND (sale_id IS NOT NULL OR (status = 'Accepting' AND accepting_since_utc < @Stale));",
            new { T = tenant.TenantId, P = platform, Stale = nowUtc - staleAfter }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>Siparişi iptal edilmiş sayar, iptali uygulanmış işaretler, uyarıyı kaydeder ve kapatır.</summary>
    public Task SetCancelAppliedAsync(Guid id, string warning, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Cancelled', cancel_applied = true, cancel_warning = @Warning, closed_at_utc = COALESCE(closed_at_utc, @Now),
  updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, Warning = warning, Now = nowUtc }, ct));

    /// <summary>
    /// Changes neither the status nor any other field. COALESCE keeps the first close time, so
    /// repeat calls only bump updated_at_utc. Once closed_at_utc is set, an Accepted order drops
    /// out of ListOpenAcceptedWithSaleAsync and the closed retention period in PurgeRawBodiesAsync
    /// begins.
    /// </summary>
    public Task CloseOrderAsync(Guid id, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(
            "UPDATE external_orders SET closed_at_utc = COALESCE(closed_at_utc, @Now), updated_at_utc = @Now WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, Now = nowUtc }, ct));

    /// <summary>Süresi (<c>expiry_utc</c> + <paramref name="grace"/>) geçmiş, hâlâ <c>Pending</c> siparişleri
    /// <c>EXPIRED</c> platform durumuyla iptal edip kapatır.</summary>
    public async Task<int> ExpirePendingAsync(string platform, DateTime nowUtc, TimeSpan grace, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET status = 'Cancelled', platform_status = 'EXPIRED', cancel_applied = true, closed_at_utc = @Now, updated_at_utc = @Now
WHERE tenant_id = @T AND platform = @P AND is_deleted = false AND status = 'Pending' AND expiry_utc IS NOT NULL AND expiry_utc < @Cutoff;",
            new { T = tenant.TenantId, P = platform, Now = nowUtc, Cutoff = nowUtc - grace }, ct)).ConfigureAwait(false);

    /// <summary>Kişisel veri azaltımı: kapanıştan <paramref name="retention"/>, kapanmamış siparişte oluşturmadan
    /// <paramref name="unclosedRetention"/> sonra ham gövde, müşteri bilgileri ve kalem notları temizlenir.</summary>
    public async Task<int> PurgeRawBodiesAsync(string platform, DateTime nowUtc, TimeSpan retention, TimeSpan unclosedRetention, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_orders SET raw_body = '', raw_purged_at_utc = @Now, updated_at_utc = @Now,
  customer_name = NULL, customer_phone_masked = NULL, comment = NULL,
  items_json = COALESCE((SELECT jsonb_agg(e - 'comment') FROM jsonb_array_elements(items_json) e), '[]'::jsonb)
WHERE tenant_id = @T AND platform = @P AND is_deleted = false AND raw_purged_at_utc IS NULL
  AND ((closed_at_utc IS NOT NULL AND closed_at_utc < @Cutoff) OR (closed_at_utc IS NULL AND created_at_utc < @UnclosedCutoff));",
            new { T = tenant.TenantId, P = platform, Now = nowUtc, Cutoff = nowUtc - retention, UnclosedCutoff = nowUtc - unclosedRetention }, ct)).ConfigureAwait(false);

    /// <summary>İşlenemeyen mesaj için kapalı bir Failed satırı yazar; aynı token ikinci kez yazılmaz.</summary>
    public Task InsertFailedOrderAsync(string platform, Guid branchId, string? token, long? seq, string rawBodyProtected, string message, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
INSERT INTO external_orders
  (id, tenant_id, branch_id, platform, token, order_type, status, items_json, price_json, platform_total, received_at_utc, event_seq,
   raw_body, failure_message, closed_at_utc, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @T, @B, @Platform, @Token, 'Pickup', 'Failed', '[]'::jsonb, '{}'::jsonb, 0, @Now, @Seq,
   @Raw, @Message, @Now, @Now, NULL, @Now, NULL, 0, false)
ON CONFLICT (tenant_id, platform, token) WHERE is_deleted = false DO NOTHING;",
            new { Id = Guid.NewGuid(), T = tenant.TenantId, B = branchId, Platform = platform, Token = token, Now = nowUtc, Seq = seq, Raw = rawBodyProtected, Message = message }, ct));

    /// <summary>Kapanmamış, satışı olan Accepted siparişler ve bağlı satışların durumu.</summary>
    public async Task<IReadOnlyList<AcceptedOrderSaleRow>> ListOpenAcceptedWithSaleAsync(string platform, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<AcceptedOrderSaleRow>(Cmd(@"
SELECT eo.id AS OrderId, eo.branch_id AS BranchId, eo.token AS Token, eo.order_type AS OrderType, s.id AS SaleId,
       s.fulfillment_status AS FulfillmentStatus, s.status AS SaleStatus, s.service_type AS ServiceType, s.paid_total AS PaidTotal
FROM external_orders eo
JOIN sales s ON s.id = eo.sale_id AND s.tenant_id = eo.tenant_id AND s.is_deleted = false
WHERE eo.tenant_id = @T AND eo.platform = @P AND eo.is_deleted = false AND eo.status = 'Accepted' AND eo.closed_at_utc IS NULL;",
            new { T = tenant.TenantId, P = platform }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>Siparişe bağlı satışın durumu.</summary>
    public Task<AcceptedOrderSaleRow?> GetSaleStateAsync(Guid orderId, CancellationToken ct = default) =>
        uow.Connection.QuerySingleOrDefaultAsync<AcceptedOrderSaleRow>(Cmd(@"
SELECT eo.id AS OrderId, eo.branch_id AS BranchId, eo.token AS Token, eo.order_type AS OrderType, s.id AS SaleId,
       s.fulfillment_status AS FulfillmentStatus, s.status AS SaleStatus, s.service_type AS ServiceType, s.paid_total AS PaidTotal
FROM external_orders eo JOIN sales s ON s.id = eo.sale_id AND s.tenant_id = eo.tenant_id
WHERE eo.id = @Id AND eo.tenant_id = @T;", new { Id = orderId, T = tenant.TenantId }, ct));

    /// <summary>
    /// At most one live command exists per (order_id, kind). A duplicate changes nothing, keeps the
    /// first request_json and returns false. A new command starts as 'pending' with zero attempts
    /// and next_attempt_at_utc set to now, so ListActiveCommandsAsync picks it up on its next read.
    /// </summary>
    public async Task<bool> EnqueueCommandAsync(Guid commandId, Guid branchId, Guid orderId, string kind, string requestJson,
        DateTime nowUtc, Guid? userId, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
INSERT INTO external_order_commands
  (id, tenant_id, branch_id, order_id, kind, request_json, status, attempts, next_attempt_at_utc,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES (@Id, @T, @B, @OrderId, @Kind, @Req::jsonb, 'pending', 0, @Now, @Now, @User, @Now, @User, 0, false)
ON CONFLICT (order_id, kind) WHERE is_deleted = false DO NOTHING;",
            new { Id = commandId, T = tenant.TenantId, B = branchId, OrderId = orderId, Kind = kind, Req = requestJson, Now = nowUtc, User = userId }, ct)).ConfigureAwait(false) > 0;

    /// <summary>İşlenebilir komutlar (vadesi gelmiş pending ya da posted) ve siparişin token'ı.</summary>
    public async Task<IReadOnlyList<ExternalCommandRow>> ListActiveCommandsAsync(string platform, Guid branchId, DateTime nowUtc, int limit, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<ExternalCommandRow>(Cmd(@"
SELECT " + CommandColumns + @" FROM external_order_commands c
JOIN external_orders o ON o.id = c.order_id AND o.tenant_id = c.tenant_id
WHERE c.tenant_id = @T AND o.platform = @P AND c.branch_id = @B AND c.is_deleted = false
  AND ((c.status = 'pending' AND (c.next_attempt_at_utc IS NULL OR c.next_attempt_at_utc <= @Now)) OR c.status = 'posted')
ORDER BY c.created_at_utc LIMIT @Limit;",
            new { T = tenant.TenantId, P = platform, B = branchId, Now = nowUtc, Limit = limit }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// Unlike ListActiveCommandsAsync, this ignores platform, branch, status and due time and
    /// returns every non-deleted command of the given orders, oldest first. The inner join leaves
    /// out any command whose order row is absent for the tenant.
    /// </summary>
    public async Task<IReadOnlyList<ExternalCommandRow>> ListCommandsForOrdersAsync(IReadOnlyCollection<Guid> orderIds, CancellationToken ct = default)
    {
        // Skips the round trip for an empty id set, for which the query would match nothing
        // anyway.
        if (orderIds.Count == 0) return Array.Empty<ExternalCommandRow>();
        return (await uow.Connection.QueryAsync<ExternalCommandRow>(Cmd(@"
SELECT " + CommandColumns + @" FROM external_order_commands c
JOIN external_orders o ON o.id = c.order_id AND o.tenant_id = c.tenant_id
WHERE c.tenant_id = @T AND c.is_deleted = false AND c.order_id = ANY(@Ids) ORDER BY c.created_at_utc;",
            new { T = tenant.TenantId, Ids = orderIds.ToArray() }, ct)).ConfigureAwait(false)).AsList();
    }

    /// <summary>Komut sonucunu yazar; <c>posted_at_utc</c> yalnız değer verildiğinde değişir.</summary>
    public Task UpdateCommandAsync(Guid id, string status, int attempts, DateTime? nextAttemptUtc, string? error, DateTime? postedUtc, DateTime? finishedUtc, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_order_commands SET status = @Status, attempts = @Attempts, next_attempt_at_utc = @Next, last_error = @Error,
  posted_at_utc = COALESCE(@Posted, posted_at_utc), finished_at_utc = @Finished, updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, Status = status, Attempts = attempts, Next = nextAttemptUtc, Error = error, Posted = postedUtc, Finished = finishedUtc, Now = nowUtc }, ct));

    /// <summary>
    /// The LEFT JOIN keeps a mapping even when no product row matches its product_id for the
    /// tenant, and ProductName is then null. Rows are ordered by remote_code, and
    /// UpsertMappingAsync reads its result back through this list.
    /// </summary>
    public async Task<IReadOnlyList<ExternalMappingRow>> ListMappingsAsync(string platform, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<ExternalMappingRow>(Cmd(@"
SELECT m.id AS Id, m.platform AS Platform, m.remote_code AS RemoteCode, m.product_id AS ProductId, p.name AS ProductName
FROM external_product_mappings m LEFT JOIN products p ON p.id = m.product_id AND p.tenant_id = m.tenant_id
WHERE m.tenant_id = @T AND m.platform = @P AND m.is_deleted = false ORDER BY m.remote_code;",
            new { T = tenant.TenantId, P = platform }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// Resolves remote codes in two passes: explicit mappings first, then product SKUs for the
    /// remaining codes. Codes matched by neither are absent from the result, so a missing key means
    /// unresolved. Example: codes ["A1","S9","X"], with a mapping A1→P1 and a product P2 with sku
    /// S9, give {A1: P1, S9: P2} and no entry for X.
    /// </summary>
    public async Task<Dictionary<string, Guid>> ResolveMappingsAsync(string platform, IReadOnlyCollection<string> codes, CancellationToken ct = default)
    {
        // An empty input returns a fresh empty dictionary without touching the database.
        if (codes.Count == 0) return new Dictionary<string, Guid>();
        // Dapper fills value tuples by column position, so the select order (remote_code,
        // product_id) must match the tuple order; the aliases do not drive the mapping.
        var rows = await uow.Connection.QueryAsync<(string RemoteCode, Guid ProductId)>(Cmd(@"
SELECT remote_code AS RemoteCode, product_id AS ProductId FROM external_product_mappings
WHERE tenant_id = @T AND platform = @P AND is_deleted = false AND remote_code = ANY(@Codes);",
            new { T = tenant.TenantId, P = platform, Codes = codes.ToArray() }, ct)).ConfigureAwait(false);
        // Live mappings are unique per (tenant, platform, remote_code) through the partial unique
        // index that UpsertMappingAsync's ON CONFLICT targets, so ToDictionary sees no duplicate
        // keys. The ordinal comparer matches the case-sensitive text comparison of the query, so
        // "a1" and "A1" are different codes.
        var result = rows.ToDictionary(r => r.RemoteCode, r => r.ProductId, StringComparer.Ordinal);
        // eşleme kaydı olmayan kodlar doğrudan ürün SKU'su olarak denenir
        var missing = codes.Where(c => !result.ContainsKey(c)).ToArray();
        // The second query runs only when at least one code has no mapping, and it receives only
        // those missing codes.
        if (missing.Length > 0)
        {
            // The SKU lookup is not filtered by platform, so any live product of the tenant with
            // that SKU qualifies. TryAdd keeps the first row per SKU instead of throwing. With no
            // ORDER BY, the database decides which product wins when two share a SKU.
            foreach (var r in await uow.Connection.QueryAsync<(string Sku, Guid ProductId)>(Cmd(@"
SELECT sku AS Sku, id AS ProductId FROM products WHERE tenant_id = @T AND is_deleted = false AND sku = ANY(@Codes);",
                new { T = tenant.TenantId, Codes = missing }, ct)).ConfigureAwait(false))
                result.TryAdd(r.Sku, r.ProductId);
        }
        return result;
    }

    /// <summary>
    /// COUNT(*) &gt; 0 turns the count into a flag; soft-deleted products and products of other
    /// tenants count as absent.
    /// </summary>
    public async Task<bool> ProductExistsAsync(Guid productId, CancellationToken ct = default) =>
        await uow.Connection.ExecuteScalarAsync<int>(Cmd("SELECT COUNT(*) FROM products WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = productId, T = tenant.TenantId }, ct)).ConfigureAwait(false) > 0;

    /// <summary>
    /// Creates the live mapping for remoteCode or repoints an existing one. On conflict, the
    /// existing row keeps its id and gets the new product_id and updater, so the generated Guid is
    /// used only when no live row exists.
    /// </summary>
    public async Task<ExternalMappingRow?> UpsertMappingAsync(string platform, string remoteCode, Guid productId, Guid? userId, DateTime nowUtc, CancellationToken ct = default)
    {
        // RETURNING id yields the id of whichever row was inserted or updated, which ties the
        // read-back below to the right row.
        var id = await uow.Connection.ExecuteScalarAsync<Guid>(Cmd(@"
INSERT INTO external_product_mappings
  (id, tenant_id, platform, remote_code, product_id, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES (@Id, @T, @P, @Code, @Product, @Now, @User, @Now, @User, 0, false)
ON CONFLICT (tenant_id, platform, remote_code) WHERE is_deleted = false
DO UPDATE SET product_id = EXCLUDED.product_id, updated_at_utc = @Now, updated_by = @User
RETURNING id;",
            new { Id = Guid.NewGuid(), T = tenant.TenantId, P = platform, Code = remoteCode, Product = productId, Now = nowUtc, User = userId }, ct)).ConfigureAwait(false);
        // Reads the mapping back through ListMappingsAsync to get ProductName from the join; the
        // write is on the same transaction, so the row is visible. First throws
        // InvalidOperationException if no listed row has that id.
        return (await ListMappingsAsync(platform, ct).ConfigureAwait(false)).First(m => m.Id == id);
    }

    /// <summary>
    /// Soft-deletes the mapping, returning false when it is unknown, already deleted, or belongs to
    /// another platform or tenant. The deleted row falls out of the partial unique index, so
    /// UpsertMappingAsync can later insert the same code as a new row with a new id.
    /// </summary>
    public async Task<bool> DeleteMappingAsync(string platform, Guid id, Guid? userId, DateTime nowUtc, CancellationToken ct = default) =>
        await uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_product_mappings SET is_deleted = true, updated_at_utc = @Now, updated_by = @User
WHERE id = @Id AND tenant_id = @T AND platform = @P AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, P = platform, Now = nowUtc, User = userId }, ct)).ConfigureAwait(false) > 0;

    /// <summary>Ürüne eşlenmiş platform kodları.</summary>
    public async Task<IReadOnlyList<string>> ListMappingCodesForProductAsync(string platform, Guid productId, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<string>(Cmd(@"
SELECT remote_code FROM external_product_mappings
WHERE tenant_id = @T AND platform = @P AND product_id = @Pid AND is_deleted = false ORDER BY remote_code;",
            new { T = tenant.TenantId, P = platform, Pid = productId }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>Ürünün satışa açık/kapalı durumunu gönderilmek üzere kuyruğa alır; aynı kod için mevcut kayıt sıfırlanır.</summary>
    public Task EnqueueAvailabilityAsync(string platform, Guid branchId, string remoteCode, Guid productId, bool available, Guid? userId, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
INSERT INTO external_product_availability
  (id, tenant_id, branch_id, platform, remote_code, product_id, available, status, attempts, next_attempt_at_utc,
   created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES (@Id, @T, @B, @P, @Code, @Pid, @Available, 'pending', 0, @Now, @Now, @User, @Now, @User, 0, false)
ON CONFLICT (tenant_id, platform, branch_id, remote_code) WHERE is_deleted = false
DO UPDATE SET available = EXCLUDED.available, status = 'pending', attempts = 0, next_attempt_at_utc = @Now,
  last_error = NULL, product_id = EXCLUDED.product_id, updated_at_utc = @Now, updated_by = @User;",
            new { Id = Guid.NewGuid(), T = tenant.TenantId, B = branchId, P = platform, Code = remoteCode, Pid = productId, Available = available, Now = nowUtc, User = userId }, ct));

    /// <summary>
    /// Returns the live availability rows of one product in a branch, ordered by code.
    /// EnqueueAvailabilityAsync's conflict key allows at most one live row per remote code in a
    /// branch, but several codes can point to the same product.
    /// </summary>
    public async Task<IReadOnlyList<ExternalAvailabilityRow>> ListAvailabilityForProductAsync(string platform, Guid branchId, Guid productId, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<ExternalAvailabilityRow>(Cmd(@"
SELECT " + AvailabilityColumns + @" FROM external_product_availability a
LEFT JOIN products p ON p.id = a.product_id AND p.tenant_id = a.tenant_id
WHERE a.tenant_id = @T AND a.platform = @P AND a.branch_id = @B AND a.product_id = @Pid AND a.is_deleted = false
ORDER BY a.remote_code;",
            new { T = tenant.TenantId, P = platform, B = branchId, Pid = productId }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// Has the same shape for the whole branch, without a status or due-time filter, so rows in any
    /// status are listed, not only pending ones.
    /// </summary>
    public async Task<IReadOnlyList<ExternalAvailabilityRow>> ListAvailabilityAsync(string platform, Guid branchId, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<ExternalAvailabilityRow>(Cmd(@"
SELECT " + AvailabilityColumns + @" FROM external_product_availability a
LEFT JOIN products p ON p.id = a.product_id AND p.tenant_id = a.tenant_id
WHERE a.tenant_id = @T AND a.platform = @P AND a.branch_id = @B AND a.is_deleted = false
ORDER BY a.remote_code;",
            new { T = tenant.TenantId, P = platform, B = branchId }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// Reads the work queue: only 'pending' rows whose next_attempt_at_utc is null or not after
    /// now, least recently updated first, at most limit rows. A row leaves this list when
    /// UpdateAvailabilityResultAsync gives it another status or a later next attempt.
    /// EnqueueAvailabilityAsync brings it back by resetting it to pending with zero attempts.
    /// Example: with limit 10 and 25 due rows, the 10 with the oldest updated_at_utc are returned.
    /// </summary>
    public async Task<IReadOnlyList<ExternalAvailabilityRow>> ListDueAvailabilityAsync(string platform, Guid branchId, DateTime nowUtc, int limit, CancellationToken ct = default) =>
        (await uow.Connection.QueryAsync<ExternalAvailabilityRow>(Cmd(@"
SELECT " + AvailabilityColumns + @" FROM external_product_availability a
LEFT JOIN products p ON p.id = a.product_id AND p.tenant_id = a.tenant_id
WHERE a.tenant_id = @T AND a.platform = @P AND a.branch_id = @B AND a.is_deleted = false
  AND a.status = 'pending' AND (a.next_attempt_at_utc IS NULL OR a.next_attempt_at_utc <= @Now)
ORDER BY a.updated_at_utc LIMIT @Limit;",
            new { T = tenant.TenantId, P = platform, B = branchId, Now = nowUtc, Limit = limit }, ct)).ConfigureAwait(false)).AsList();

    /// <summary>
    /// Writes the outcome the caller computed, overwriting status, attempts, next_attempt_at_utc
    /// and last_error, null included. COALESCE keeps synced_at_utc when syncedUtc is null, so a
    /// failed attempt does not erase the last successful sync time. Bumping updated_at_utc moves
    /// the row behind older due rows in ListDueAvailabilityAsync.
    /// </summary>
    public Task UpdateAvailabilityResultAsync(Guid id, string status, int attempts, DateTime? nextAttemptUtc, string? error, DateTime? syncedUtc, DateTime nowUtc, CancellationToken ct = default) =>
        uow.Connection.ExecuteAsync(Cmd(@"
UPDATE external_product_availability SET status = @Status, attempts = @Attempts, next_attempt_at_utc = @Next, last_error = @Error,
  synced_at_utc = COALESCE(@Synced, synced_at_utc), updated_at_utc = @Now
WHERE id = @Id AND tenant_id = @T AND is_deleted = false;",
            new { Id = id, T = tenant.TenantId, Status = status, Attempts = attempts, Next = nextAttemptUtc, Error = error, Synced = syncedUtc, Now = nowUtc }, ct));

    /// <summary>Koduyla ödeme yöntemini bulur, yoksa oluşturur; eşzamanlı eklemede en eski kaydın kimliği döner.</summary>
    public async Task<Guid> EnsurePaymentMethodAsync(string code, string name, DateTime nowUtc, CancellationToken ct = default)
    {
        // Fast path: an existing live method is returned with no write. The is { } pattern unwraps
        // the Guid?, so a missing row falls through to the insert.
        if (await uow.Connection.QuerySingleOrDefaultAsync<Guid?>(Cmd(
            "SELECT id FROM payment_methods WHERE tenant_id = @T AND code = @Code AND is_deleted = false LIMIT 1;",
            new { T = tenant.TenantId, Code = code }, ct)).ConfigureAwait(false) is { } existing)
            return existing;
        // This id is returned only if its row turns out to be the oldest match; if another row
        // wins, the final select returns that row instead.
        var id = Guid.NewGuid();
        // ON CONFLICT DO NOTHING without a target suppresses the insert on any unique violation
        // instead of raising it. The new method is created active with sort_order 900.
        await uow.Connection.ExecuteAsync(Cmd(@"
INSERT INTO payment_methods (id, tenant_id, name, code, sort_order, is_active, created_at_utc, updated_at_utc, row_version, is_deleted)
VALUES (@Id, @T, @Name, @Code, 900, true, @Now, @Now, 0, false)
ON CONFLICT DO NOTHING;",
            new { Id = id, T = tenant.TenantId, Name = name, Code = code, Now = nowUtc }, ct)).ConfigureAwait(false);
        // Re-reads instead of returning id so that concurrent callers converge. If the insert was
        // skipped, the existing row is found. If two rows were inserted, ordering by
        // created_at_utc and then id picks the same oldest row for every caller.
        return await uow.Connection.ExecuteScalarAsync<Guid>(Cmd(
            "SELECT id FROM payment_methods WHERE tenant_id = @T AND code = @Code AND is_deleted = false ORDER BY created_at_utc, id LIMIT 1;",
            new { T = tenant.TenantId, Code = code }, ct)).ConfigureAwait(false);
    }
}
