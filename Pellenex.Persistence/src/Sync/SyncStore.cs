/*
 * Reads and writes the local PostgreSQL sync tables through Dapper, covering both directions of
 * sync. For upload, pending outbox rows are read in origin order and then marked sent, failed with
 * exponential backoff, or rejected, and old dispatched rows are purged. For download, changed rows
 * are read either by a row_version window or by an xid8 feed over outbox_messages, and the
 * checkpoints and feed status are kept in sync_cursors. Received envelopes go into inbox_messages,
 * and ApplyPendingInboxAsync applies them inside one advisory-locked transaction, retrying blocked
 * rows over several passes. The static ShapeCache and the per-call _applyScope are the only state
 * held between calls.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Shared;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Pellenex.Persistence.Sync;

/// <summary>
/// Sync için Dapper tabanlı store. Tüm sorgular bilerek ham SQL.
/// </summary>
internal sealed partial class SyncStore : ISyncStore
{
    /// <summary>
    /// All-ones GUID used as the Id half of a fresh feed cursor. In the keyset test (xact_id, id)
    /// &gt; (xmin-1, MaxGuid), no row at xact_id xmin-1 can sort above this id, so the first real
    /// page starts at xmin.
    /// </summary>
    private static readonly Guid MaxGuid = Guid.Parse("ffffffff-ffff-ffff-ffff-ffffffffffff");

    // İçe uygulama sırası (referanslı tablolar referans alınanlardan SONRA yazılır).
    private static readonly Dictionary<string, int> ApplyRank = new(StringComparer.Ordinal)
    {
        ["product_panels"] = 0, ["payment_methods"] = 0, ["categories"] = 0, ["units"] = 0, ["taxes"] = 0,
        ["branches"] = 0, ["price_lists"] = 1, ["products"] = 1, ["customers"] = 1, ["suppliers"] = 1,
        ["users"] = 1, ["tables"] = 1, ["couriers"] = 1,
        ["customer_addresses"] = 2, ["prices"] = 2, ["modifier_groups"] = 0, ["modifier_options"] = 1,
        ["product_modifier_groups"] = 2, ["menu_publications"] = 3, ["combo_groups"] = 2, ["combo_options"] = 3,
        ["timed_price_rules"] = 2, ["catalog_translations"] = 3, ["product_food_info"] = 2,
        ["branch_price_overrides"] = 2, ["branch_product_availability"] = 2, ["sync_branch_status"] = 3,
        ["recipes"] = 2, ["recipe_lines"] = 3, ["modifier_option_recipe_lines"] = 2,
        ["campaigns"] = 2, ["loyalty_programs"] = 1, ["sale_discounts"] = 2, ["sale_tips"] = 2,
        ["customer_consents"] = 2, ["loyalty_ledger"] = 3,
        ["warehouses"] = 0, ["terminals"] = 0, ["cash_sessions"] = 0, ["supplier_payments"] = 1,
        ["customer_payments"] = 2, ["customer_balance_adjustments"] = 2, ["sales"] = 1, ["refunds"] = 1,
        ["kitchen_tickets"] = 1, ["purchase_invoices"] = 1, ["income_expense_types"] = 1,
        ["income_expense_entries"] = 2, ["stock_movements"] = 1, ["stock_counts"] = 1, ["stock_levels"] = 1,
        ["cash_movements"] = 1, ["sync_branch_summaries"] = 3, ["sync_baselines"] = 3,
        ["party_balance_baselines"] = 3,
        ["sale_items"] = 2, ["stock_count_items"] = 2, ["payments"] = 2, ["refund_items"] = 2,
        ["kitchen_ticket_items"] = 2, ["purchase_invoice_items"] = 2
    };

    /// <summary>
    /// Process-wide column metadata shared by every SyncStore instance, keyed by table name with
    /// ordinal comparison. Entries are only ever added, so a schema change made while the process
    /// runs is not seen until restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TableShape> ShapeCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Inserts a products row for the service-charge or cover product that a sale_items payload
    /// refers to. It takes unit_id and tax_id from that sale item. A product_id matching neither
    /// well-known id yields no row from the SELECT, so nothing is inserted. ON CONFLICT DO NOTHING
    /// lets the statement run repeatedly without error. The ids are interpolated once, when the
    /// static field is initialised.
    /// </summary>
    internal static readonly string EnsureSystemProductFromSaleItemSql = $@"
INSERT INTO products (id, tenant_id, sku, name, unit_id, tax_id, is_weighted, is_active, is_fixed_price, system_kind,
                      created_at_utc, updated_at_utc, is_deleted)
SELECT x.product_id, x.tenant_id,
       CASE WHEN x.product_id = '{WellKnownIds.ServiceChargeProduct}'::uuid
            THEN 'SISTEM-SERVIS-UCRETI' ELSE 'SISTEM-KUVER' END,
       CASE WHEN x.product_id = '{WellKnownIds.ServiceChargeProduct}'::uuid
            THEN 'Servis ücreti' ELSE 'Kuver' END,
       x.unit_id, x.tax_id, false, true, false,
       CASE WHEN x.product_id = '{WellKnownIds.ServiceChargeProduct}'::uuid
            THEN 'ServiceCharge' ELSE 'Cover' END,
       NOW() AT TIME ZONE 'utc', NOW() AT TIME ZONE 'utc', false
FROM jsonb_populate_record(NULL::sale_items, @P::jsonb) x
WHERE x.product_id IN ('{WellKnownIds.ServiceChargeProduct}'::uuid, '{WellKnownIds.CoverProduct}'::uuid)
ON CONFLICT DO NOTHING;";

    /// Sadece cihaz-lokal kolonlar (örn. products.fiscal_section_no): upsert SET listesine girmez,
    /// böylece satırdaki mevcut yerel değer korunur.
    internal static readonly IReadOnlyDictionary<string, string[]> LocalOnlyColumns =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["products"] = ["fiscal_section_no"],
        };

    /// <summary>
    /// Returns every column of a public-schema table and the NOT NULL columns a payload must carry.
    /// The first lookup queries information_schema inside the caller's transaction, and later
    /// lookups come from ShapeCache.
    /// </summary>
    private static async Task<SyncStore.TableShape> GetShapeAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, string table, System.Threading.CancellationToken ct)
    {
        // A cache hit skips the database entirely.
        if (ShapeCache.TryGetValue(table, out var cached))
        {
            return cached;
        }

        // The rows are ordered by ordinal_position, so Columns follows the table's own column
        // order.
        var rows = (await conn.QueryAsync<(string Name, bool NotNull)>(new CommandDefinition(
            "\r\nSELECT column_name AS Name, (is_nullable = 'NO') AS NotNull\r\nFROM information_schema.columns\r\nWHERE table_schema = 'public' AND table_name = @T ORDER BY ordinal_position;",
            new { T = table }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false)).ToArray();

        // Fail-closed: tablo yoksa veya kolon metadata'sı boşsa cache'lemeyiz.
        if (rows.Length == 0)
        {
            // The exception is thrown before anything is cached, so a table that appears later is
            // found on the next call rather than being stuck as missing.
            throw new InvalidOperationException($"Tablo bulunamadı veya kolonsuz: {table}");
        }

        // For example, columns id (NOT NULL), name (NOT NULL), note (nullable) and row_version
        // (NOT NULL) give Columns [id, name, note, row_version] and RequiredColumns [id, name].
        // row_version is never treated as required.
        var shape = new TableShape(
            rows.Select(c => c.Name).ToArray(),
            rows.Where(c => c.NotNull && c.Name != "row_version").Select(c => c.Name).ToArray());
        // Two concurrent first lookups can both query and both store; both build the same shape
        // from the same metadata.
        ShapeCache[table] = shape;
        return shape;
    }

    private readonly INpgsqlConnectionFactory _factory;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;
    private readonly ILogger<SyncStore> _logger;
    /// <summary>
    /// Reassigned at the start of each ApplyPendingInboxAsync run with that run's connection and
    /// transaction, and handed to SyncOwnershipGuard.Enforce. It is not cleared afterwards.
    /// </summary>
    private SyncApplyScope _applyScope;

    /// <summary>
    /// The logger is optional. NullLogger stands in when none is given, so _logger is never null.
    /// </summary>
    public SyncStore(INpgsqlConnectionFactory factory, ITenantContext tenant, IClock clock, ILogger<SyncStore>? logger = null)
    {
        _factory = factory;
        _tenant = tenant;
        _clock = clock;
        _logger = logger ?? NullLogger<SyncStore>.Instance;
    }

    /// <summary>
    /// Runs two statements on one connection without a transaction. First, pending rows whose
    /// aggregate type is outside the upload set become 'skipped', which removes them from upload
    /// for good and makes them purgeable. Then the next batch is selected in origin_seq order. A
    /// row is held back while an earlier pending row of the same aggregate is still waiting for its
    /// backoff. For example, if seq 10 is due in 60s, seq 11 of the same aggregate waits too, so a
    /// later change never overtakes an earlier one.
    /// </summary>
    public async Task<IReadOnlyList<OutboxRecord>> ReadPendingOutboxAsync(int batch, CancellationToken ct = default)
    {
        // Upload kapsamı dışındaki bekleyen outbox satırları 'skipped' olarak işaretlenir.
        var upload = SyncDirectionPolicy.UploadAggregates.ToArray();
        // Dapper opens a closed connection for each command and closes it again, so no explicit
        // OpenAsync is needed here.
        await using var conn = _factory.CreateLocal();

        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE outbox_messages SET sync_state = 'skipped'
WHERE sync_state = 'pending' AND NOT (aggregate_type = ANY(@Upload));",
            new { Upload = upload }, cancellationToken: ct)).ConfigureAwait(false);

        var rows = await conn.QueryAsync<OutboxRecord>(new CommandDefinition(@"
SELECT o.id AS Id, o.tenant_id AS TenantId, o.branch_id AS BranchId,
       o.aggregate_type AS AggregateType, o.aggregate_id AS AggregateId,
       o.operation AS Operation, o.payload_json::text AS PayloadJson, o.occurred_at_utc AS OccurredAtUtc,
       o.origin_seq AS OriginSeq
FROM outbox_messages o
WHERE o.sync_state = 'pending'
  AND o.aggregate_type = ANY(@Upload)
  AND (o.next_attempt_at_utc IS NULL OR o.next_attempt_at_utc <= @Now)
  AND NOT EXISTS (
      SELECT 1 FROM outbox_messages p
      WHERE p.sync_state = 'pending'
        AND p.aggregate_id = o.aggregate_id
        AND p.origin_seq < o.origin_seq
        AND p.next_attempt_at_utc > @Now)
ORDER BY o.origin_seq
LIMIT @Batch;",
            new { Upload = upload, Now = _clock.UtcNow, Batch = batch }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Only rows still 'pending' are changed, so rows already rejected or skipped are not turned
    /// into 'sent'. An empty id list returns before a connection is created.
    /// </summary>
    public async Task MarkOutboxProcessedAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        if (ids.Count == 0)
        {
            return;
        }

        await using var conn = _factory.CreateLocal();
        // Clearing next_attempt_at_utc drops any backoff that was left from earlier failures.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE outbox_messages
SET processed_at_utc = @Now, sync_state = 'sent', next_attempt_at_utc = NULL
WHERE id = ANY(@Ids) AND sync_state = 'pending';",
            new { Now = _clock.UtcNow, Ids = ids.ToArray() }, cancellationToken: ct)).ConfigureAwait(false);
    }

    // Push hatalarında üstel geri çekilme.
    private const int PushBackoffBaseSeconds = 5;
    /// <summary>
    /// In the SQL below, retry_count on the right of SET is the value before the increment. Worked
    /// delays: first failure 5·2⁰ = 5s, then 10s, 20s, 40s, and so on; the seventh failure would be
    /// 640s and is capped at 600s. LEAST(retry_count, 20) bounds the exponent so power() stays
    /// small.
    /// </summary>
    private const int PushBackoffMaxSeconds = 600;

    /// <summary>
    /// The row stays 'pending', and ReadPendingOutboxAsync skips it until next_attempt_at_utc has
    /// passed. The error text is cut to 2000 characters.
    /// </summary>
    public async Task MarkOutboxFailedAsync(IReadOnlyList<Guid> ids, string error, CancellationToken ct = default)
    {
        if (ids.Count == 0)
        {
            return;
        }

        await using var conn = _factory.CreateLocal();
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE outbox_messages
SET retry_count = retry_count + 1,
    last_error = @Error,
    next_attempt_at_utc = @Now + make_interval(secs => LEAST(@Base * power(2, LEAST(retry_count, 20)), @Max))
WHERE id = ANY(@Ids) AND sync_state = 'pending';",
            new { Error = Truncate(error, 2000), Ids = ids.ToArray(), Now = _clock.UtcNow, Base = (double)PushBackoffBaseSeconds, Max = (double)PushBackoffMaxSeconds },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Hub reddettiyse: 'rejected' bayrağı → görünür arıza, sonsuz yeniden-dene yok.</summary>
    public async Task MarkOutboxRejectedAsync(IReadOnlyList<Guid> ids, string error, CancellationToken ct = default)
    {
        if (ids.Count == 0)
        {
            return;
        }

        await using var conn = _factory.CreateLocal();
        // Unlike a failure, retry_count is left unchanged. The row leaves the pending set, so it
        // is never read for upload again, and GetHealthAsync counts it as OutboxRejected.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE outbox_messages
SET sync_state = 'rejected', rejected_at_utc = @Now, last_error = @Error, next_attempt_at_utc = NULL
WHERE id = ANY(@Ids) AND sync_state = 'pending';",
            new { Now = _clock.UtcNow, Error = Truncate(error, 2000), Ids = ids.ToArray() }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Purges across all tenants, deleting only rows in a terminal state that realtime dispatch has
    /// already handled. Age is measured from processed, then rejected, then occurred time. Each
    /// DELETE commits on its own, and at most 100 batches of 5000 run per call, so one call removes
    /// at most 500,000 rows. A non-positive retention deletes nothing.
    /// </summary>
    public async Task<int> PurgeOutboxAsync(TimeSpan retention, CancellationToken ct = default)
    {
        if (retention <= TimeSpan.Zero)
        {
            return 0;
        }

        await using var conn = _factory.CreateLocal();
        int total = 0;
        for (int i = 0; i < 100; i++)
        {
            int n = await conn.ExecuteAsync(new CommandDefinition(@"
DELETE FROM outbox_messages
WHERE id IN (
    SELECT id FROM outbox_messages
    WHERE sync_state IN ('sent', 'skipped', 'rejected', 'superseded')
      AND realtime_dispatched_at_utc IS NOT NULL
      AND COALESCE(processed_at_utc, rejected_at_utc, occurred_at_utc) < @Cutoff
    LIMIT 5000);",
                new { Cutoff = _clock.UtcNow - retention }, cancellationToken: ct)).ConfigureAwait(false);
            total += n;
            // A batch shorter than 5000 means no eligible rows were left when it ran, so the loop
            // ends early.
            if (n < 5000)
            {
                break;
            }
        }

        return total;
    }

    /// <summary>
    /// Bu tenant'ın realtime'a dağıtılmış ve saklama süresini aşmış outbox satırlarını,
    /// en çok <paramref name="maxBatches"/> parti halinde siler.
    /// </summary>
    public async Task<int> PurgeLocalOutboxAsync(TimeSpan retention, int maxBatches, CancellationToken ct = default)
    {
        // Filters by the current tenant, realtime dispatch and occurred_at_utc only, whatever the
        // sync_state. The caller sets the number of 5000-row batches. A zero or negative retention
        // or batch count returns 0 without touching the database.
        if (retention <= TimeSpan.Zero || maxBatches <= 0)
        {
            return 0;
        }

        await using var conn = _factory.CreateLocal();
        int total = 0;
        for (int i = 0; i < maxBatches; i++)
        {
            int n = await conn.ExecuteAsync(new CommandDefinition(@"
DELETE FROM outbox_messages
WHERE id IN (
    SELECT id FROM outbox_messages
    WHERE tenant_id = @TenantId
      AND realtime_dispatched_at_utc IS NOT NULL
      AND occurred_at_utc < @Cutoff
    LIMIT 5000);",
                new { TenantId = _tenant.TenantId, Cutoff = _clock.UtcNow - retention }, cancellationToken: ct)).ConfigureAwait(false);
            total += n;
            if (n < 5000)
            {
                break;
            }
        }

        return total;
    }

    /// <summary>
    /// A tenant with no cursor row gets 0, which makes the next delta read start from the first
    /// row_version.
    /// </summary>
    public async Task<long> GetCursorAsync(Guid tenantId, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        long? version = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT last_server_version FROM sync_cursors WHERE tenant_id = @TenantId;",
            new { TenantId = tenantId }, cancellationToken: ct)).ConfigureAwait(false);
        return version ?? 0L;
    }

    /// <summary>
    /// Upserts the row_version checkpoint. On conflict only last_server_version and
    /// last_pulled_at_utc change, so the feed columns of the same row are kept.
    /// </summary>
    public async Task SetCursorAsync(Guid tenantId, long lastServerVersion, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO sync_cursors (tenant_id, last_server_version, last_pulled_at_utc)
VALUES (@TenantId, @Version, @Now)
ON CONFLICT (tenant_id) DO UPDATE SET
  last_server_version = EXCLUDED.last_server_version,
  last_pulled_at_utc = EXCLUDED.last_pulled_at_utc;",
            new { TenantId = tenantId, Version = lastServerVersion, Now = _clock.UtcNow }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// With no cursor row, QuerySingleOrDefaultAsync returns null, and an all-null state is
    /// returned in its place, so callers never receive null.
    /// </summary>
    public async Task<SyncFeedState> GetFeedStateAsync(Guid tenantId, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        SyncFeedState state = await conn.QuerySingleOrDefaultAsync<SyncFeedState>(new CommandDefinition(@"
SELECT last_xact_id AS LastXactId, last_feed_id AS LastFeedId, feed_epoch AS FeedEpoch,
       feed_state AS FeedState, feed_error AS FeedError
FROM sync_cursors WHERE tenant_id = @TenantId;",
            new { TenantId = tenantId }, cancellationToken: ct)).ConfigureAwait(false);
        return state ?? new SyncFeedState(null, null, null, null, null);
    }

    /// <summary>
    /// Storing a new feed checkpoint also resets feed_state and feed_error to NULL, so a successful
    /// advance clears an error written earlier by SetFeedStatusAsync.
    /// </summary>
    public async Task SetFeedCursorAsync(Guid tenantId, SyncFeedCursor cursor, string feedEpoch, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO sync_cursors (tenant_id, last_xact_id, last_feed_id, feed_epoch, feed_state, feed_error, last_pulled_at_utc)
VALUES (@TenantId, @Xact, @Id, @Epoch, NULL, NULL, @Now)
ON CONFLICT (tenant_id) DO UPDATE SET
  last_xact_id = EXCLUDED.last_xact_id,
  last_feed_id = EXCLUDED.last_feed_id,
  feed_epoch = EXCLUDED.feed_epoch,
  feed_state = NULL,
  feed_error = NULL,
  last_pulled_at_utc = EXCLUDED.last_pulled_at_utc;",
            new { TenantId = tenantId, Xact = cursor.XactId, Id = cursor.Id, Epoch = feedEpoch, Now = _clock.UtcNow }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Checkpoint'e dokunmadan feed durumunu ve hatasını yazar.
    /// </summary>
    public async Task SetFeedStatusAsync(Guid tenantId, string? state, string? error, CancellationToken ct = default)
    {
        // A new row gets only the tenant id, state and error, with its cursor columns left NULL.
        // An existing row keeps its cursor. A null error stays null and is not truncated.
        await using var conn = _factory.CreateLocal();
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO sync_cursors (tenant_id, feed_state, feed_error)
VALUES (@TenantId, @State, @Error)
ON CONFLICT (tenant_id) DO UPDATE SET feed_state = EXCLUDED.feed_state, feed_error = EXCLUDED.feed_error;",
            new { TenantId = tenantId, State = state, Error = error == null ? null : Truncate(error, 2000) }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts each envelope with its own statement and no transaction, always as status 'pending'
    /// under the context tenant, not a tenant taken from the envelope. A server_message_id that is
    /// already stored hits ON CONFLICT DO NOTHING and adds 0, so the result counts only new rows.
    /// For example, three envelopes with one duplicate return 2.
    /// </summary>
    public async Task<int> WriteInboxAsync(IReadOnlyList<SyncEnvelope> envelopes, CancellationToken ct = default)
    {
        if (envelopes.Count == 0)
        {
            return 0;
        }
        await using var conn = _factory.CreateLocal();
        var written = 0;
        var now = _clock.UtcNow;
        foreach (var e in envelopes)
        {
            written += await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO inbox_messages
  (id, tenant_id, server_message_id, aggregate_type, aggregate_id, operation,
   payload_json, server_row_version, received_at_utc, occurred_at_utc, status, branch_id, origin_seq)
VALUES
  (@Id, @TenantId, @ServerMessageId, @AggregateType, @AggregateId, @Operation,
   @PayloadJson::jsonb, @ServerRowVersion, @Now, @OccurredAtUtc, 'pending', @BranchId, @OriginSeq)
ON CONFLICT (server_message_id) DO NOTHING;", new
            {
                Id = Guid.NewGuid(),
                TenantId = _tenant.TenantId,
                ServerMessageId = e.MessageId,
                e.AggregateType,
                e.AggregateId,
                e.Operation,
                e.PayloadJson,
                ServerRowVersion = e.RowVersion,
                Now = now,
                e.OccurredAtUtc,
                BranchId = e.BranchId,
                OriginSeq = e.OriginSeq
            }, cancellationToken: ct)).ConfigureAwait(false);
        }

        return written;
    }

    /// <summary>
    /// Treats a message as failed if it is either finally rejected or waiting for a retry.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> GetFailedInboxServerMessageIdsAsync(IReadOnlyList<Guid> serverMessageIds, CancellationToken ct = default)
    {
        SyncInboxClassification classification = await ClassifyInboxAsync(serverMessageIds, ct).ConfigureAwait(false);
        return classification.RejectedIds.Concat(classification.RetryIds).ToHashSet();
    }

    /// <summary>
    /// Sorts the given server message ids into two sets. Rejected holds rows that are rejected or
    /// quarantined. Retry holds rows that are blocked, or pending after at least one failed
    /// attempt. Ids not in the inbox, and rows that are applied, stale or pending with no attempts,
    /// fall into neither set. An empty input returns two empty sets without a query.
    /// </summary>
    public async Task<SyncInboxClassification> ClassifyInboxAsync(IReadOnlyList<Guid> serverMessageIds, CancellationToken ct = default)
    {
        var rejected = new HashSet<Guid>();
        var retry = new HashSet<Guid>();
        if (serverMessageIds.Count == 0)
        {
            return new SyncInboxClassification(rejected, retry);
        }

        await using var conn = _factory.CreateLocal();
        var rows = await conn.QueryAsync<(Guid Id, string Status, int AttemptCount)>(new CommandDefinition(@"
SELECT server_message_id AS Id, status AS Status, attempt_count AS AttemptCount
FROM inbox_messages
WHERE server_message_id = ANY(@Ids);", new { Ids = serverMessageIds.ToArray() }, cancellationToken: ct)).ConfigureAwait(false);
        foreach ((Guid id, string status, int attempts) in rows.AsList())
        {
            switch (status)
            {
                case InboxStatus.Rejected:
                case InboxStatus.Quarantined:
                    rejected.Add(id);
                    continue;
                // attempt_count rises only through MarkFailureAsync, so pending with attempts
                // above zero means the row has already failed at least once.
                case InboxStatus.Pending when attempts > 0:
                case InboxStatus.Blocked:
                    retry.Add(id);
                    continue;
            }
        }

        return new SyncInboxClassification(rejected, retry);
    }

    /// <summary>
    /// Cuts by UTF-16 code-unit count, keeping the first max units.
    /// </summary>
    private static string Truncate(string s, int max)
    {
        return s.Length > max ? s.Substring(0, max) : s;
    }

    /// <summary>
    /// Uses a re-read window of 1000 row versions.
    /// </summary>
    public Task<IReadOnlyList<SyncEnvelope>> ReadMasterDeltaAsync(long sinceRowVersion, int batch, CancellationToken ct = default)
    {
        return ReadMasterDeltaAsync(sinceRowVersion, batch, 1000L, ct);
    }

    /// <summary>
    /// Starts reading `window` versions below the cursor, so rows that received a lower row_version
    /// after the last read are caught again. For example, cursor 5000 with window 1000 reads from
    /// 4000, and cursor 300 reads from 0. A negative window counts as 0. Rows read twice produce
    /// the same message id, so WriteInboxAsync stores them only once.
    /// </summary>
    public async Task<IReadOnlyList<SyncEnvelope>> ReadMasterDeltaAsync(long sinceRowVersion, int batch, long window, CancellationToken ct = default)
    {
        long since = Math.Max(0L, sinceRowVersion - Math.Max(0L, window));
        // Builds one SELECT per download aggregate table, with the whole row serialised by
        // to_jsonb as the payload.
        var selects = SyncDirectionPolicy.DownloadAggregates.Select(t => $@"
SELECT '{t}' AS agg, id, row_version, updated_at_utc, to_jsonb(x)::text AS payload
FROM {t} x WHERE row_version > @Since");
        // ORDER BY and LIMIT apply to the combined UNION ALL result, so a batch is the lowest row
        // versions across all tables together.
        string sql = string.Join("\nUNION ALL", selects) + "\nORDER BY row_version\nLIMIT @Batch;";

        await using var conn = _factory.CreateLocal();
        var rows = (await conn.QueryAsync<(string Agg, Guid Id, long RowVersion, DateTime UpdatedAtUtc, string Payload)>(new CommandDefinition(
            sql, new { Since = since, Batch = batch }, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        // A full page that holds only already-seen versions is read again from the cursor itself.
        if (since < sinceRowVersion && rows.Count > 0 && rows.Count >= batch && rows[^1].RowVersion <= sinceRowVersion)
        {
            // For example, cursor 5000, window 1000 and batch 500: if the page read from 4000 ends
            // at version 4600, it would never move past the cursor. So the query is run again from
            // 5000 itself.
            rows = (await conn.QueryAsync<(string Agg, Guid Id, long RowVersion, DateTime UpdatedAtUtc, string Payload)>(new CommandDefinition(
                sql, new { Since = sinceRowVersion, Batch = batch }, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        }

        // Every envelope is an 'upsert' carrying the row's current content, with no branch or
        // origin sequence.
        return rows
            .Select(r => new SyncEnvelope(DeterministicMessageId(r.Id, r.RowVersion), r.Agg, r.Id, "upsert", r.Payload, r.UpdatedAtUtc, r.RowVersion, null, null))
            .ToList();
    }

    /// <summary>
    /// Pages through outbox_messages by (xact_id, id), looking only at transaction ids below the
    /// current snapshot's xmin. A transaction still in progress could later commit with a smaller
    /// id, and this limit keeps it from being skipped. A null cursor returns an empty page whose
    /// cursor sits just before xmin, so a new subscriber starts from now without history. Each page
    /// then loads the current row of every changed aggregate. HasMore is true when the page was
    /// full.
    /// </summary>
    public async Task<SyncFeedPage> ReadMasterFeedAsync(SyncFeedCursor? after, int batch, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        // The epoch is read for every page, so a change in server identity or restore generation
        // shows in the next page. It is the value SetFeedCursorAsync stores as feed_epoch.
        string epoch = await ReadFeedEpochAsync(conn, ct).ConfigureAwait(false);
        if (after is null)
        {
            // pg_snapshot_xmin returns xid8, which is converted through text to reach bigint.
            long xmin = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT pg_snapshot_xmin(pg_current_snapshot())::text::bigint;", cancellationToken: ct)).ConfigureAwait(false);
            return new SyncFeedPage(Array.Empty<SyncEnvelope>(), new SyncFeedCursor(xmin - 1, MaxGuid), epoch, false);
        }

        // The cursor's transaction id is sent as text and cast to xid8 for the row comparison. The
        // id column breaks ties among rows from the same transaction.
        var rows = (await conn.QueryAsync<FeedRow>(new CommandDefinition(@"
SELECT o.id AS Id, o.xact_id::text::bigint AS XactId, o.aggregate_type AS AggregateType,
       o.aggregate_id AS AggregateId, o.occurred_at_utc AS OccurredAtUtc
FROM outbox_messages o
WHERE o.xact_id IS NOT NULL
  AND o.xact_id < pg_snapshot_xmin(pg_current_snapshot())
  AND o.aggregate_type = ANY(@Download)
  AND (o.xact_id, o.id) > (CAST(@AfterXact AS text)::xid8, @AfterId)
ORDER BY o.xact_id, o.id
LIMIT @Batch;",
            new
            {
                Download = SyncDirectionPolicy.DownloadAggregates.ToArray(),
                AfterXact = after.XactId.ToString(CultureInfo.InvariantCulture),
                AfterId = after.Id,
                Batch = batch
            }, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        if (rows.Count == 0)
        {
            // An empty page keeps the caller's cursor unchanged but still reports the current
            // epoch.
            return new SyncFeedPage(Array.Empty<SyncEnvelope>(), after, epoch, false);
        }

        // Keyed by aggregate id, so several outbox rows for one aggregate collapse to a single
        // envelope holding its latest state.
        var envelopes = new Dictionary<Guid, SyncEnvelope>();
        foreach (var group in rows.GroupBy(r => r.AggregateType))
        {
            string table = group.Key;
            Guid[] ids = group.Select(r => r.AggregateId).Distinct().ToArray();
            // The table name is concatenated into the SQL. The outbox query's ANY(@Download)
            // filter limits it to download aggregate names.
            var found = await conn.QueryAsync<(Guid Id, long RowVersion, DateTime UpdatedAtUtc, string Payload)>(new CommandDefinition(
                "SELECT id, row_version, updated_at_utc, to_jsonb(x)::text AS payload FROM " + table + " x WHERE id = ANY(@Ids);",
                new { Ids = ids }, cancellationToken: ct)).ConfigureAwait(false);
            foreach (var r in found)
            {
                envelopes[r.Id] = new SyncEnvelope(DeterministicMessageId(r.Id, r.RowVersion), table, r.Id, "upsert", r.Payload, r.UpdatedAtUtc, r.RowVersion, null, null);
            }
        }

        // The cursor moves to the last outbox row read, even when its aggregate row no longer
        // exists and produced no envelope.
        FeedRow last = rows[^1];
        return new SyncFeedPage(
            envelopes.Values.OrderBy(e => e.RowVersion).ToList(),
            new SyncFeedCursor(last.XactId, last.Id),
            epoch,
            rows.Count >= batch);
    }

    /// <summary>
    /// Builds the feed epoch as "system:node", or "system:node:rN" when a restore generation is
    /// set; for example "S:N:r2". A missing identity row gives node "no-node". If
    /// pg_control_system() fails with a PostgresException, the system part becomes "na".
    /// </summary>
    private static async Task<string> ReadFeedEpochAsync(IDbConnection conn, CancellationToken ct)
    {
        var identity = await conn.QuerySingleOrDefaultAsync<(string? Node, string? Generation)>(new CommandDefinition(
            "SELECT node_id::text AS node, restore_generation::text AS generation FROM sync_node_identity LIMIT 1;",
            cancellationToken: ct)).ConfigureAwait(false);
        string node = identity.Node ?? "no-node";
        string system;
        try
        {
            system = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT system_identifier::text FROM pg_control_system();", cancellationToken: ct)).ConfigureAwait(false) ?? "na";
        }
        catch (PostgresException)
        {
            system = "na";
        }

        return string.IsNullOrEmpty(identity.Generation) ? system + ":" + node : $"{system}:{node}:r{identity.Generation}";
    }

    /// <summary>
    /// Reports recovery state. No identity row gives None. Any state other than 'pending' is
    /// reported as not pending. A non-hub node in 'pending' stays pending with no awaited branches.
    /// A hub waits for every active branch credential that has owned aggregates or sent inbox
    /// messages and has no applied sync_baselines message received since recovery started. Once
    /// none are left, this read also clears the pending flag.
    /// </summary>
    public async Task<SyncRecoveryState> GetRecoveryStateAsync(CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        var row = await conn.QuerySingleOrDefaultAsync<RecoveryRow>(new CommandDefinition(@"
SELECT restore_generation AS RestoreGeneration, recovery_state AS State, recovery_role AS Role,
       recovery_reason AS Reason, recovery_started_at_utc AS StartedAtUtc
FROM sync_node_identity LIMIT 1;", cancellationToken: ct)).ConfigureAwait(false);
        if (row is null)
        {
            return SyncRecoveryState.None;
        }

        if (!string.Equals(row.State, "pending", StringComparison.Ordinal))
        {
            return new SyncRecoveryState(row.RestoreGeneration, false, row.Role, row.Reason, row.StartedAtUtc, Array.Empty<Guid>());
        }

        Guid[] awaiting = Array.Empty<Guid>();
        if (string.Equals(row.Role, "hub", StringComparison.OrdinalIgnoreCase))
        {
            // A null recovery start becomes DateTime.MinValue, so any applied baseline ever
            // received counts.
            awaiting = (await conn.QueryAsync<Guid>(new CommandDefinition(@"
SELECT c.branch_id FROM sync_branch_credentials c
WHERE c.revoked_at_utc IS NULL AND c.is_deleted = false
  AND (EXISTS (SELECT 1 FROM sync_aggregate_origins o WHERE o.owner_branch_id = c.branch_id)
       OR EXISTS (SELECT 1 FROM inbox_messages i WHERE i.branch_id = c.branch_id))
  AND NOT EXISTS (SELECT 1 FROM inbox_messages m
                  WHERE m.branch_id = c.branch_id AND m.aggregate_type = 'sync_baselines'
                    AND m.status = 'applied' AND m.received_at_utc >= @Started)
ORDER BY c.branch_id;",
                new { Started = row.StartedAtUtc ?? DateTime.MinValue }, cancellationToken: ct)).ConfigureAwait(false)).ToArray();
            if (awaiting.Length == 0)
            {
                // The write commits on its own, so the next call sees the hub as already
                // recovered.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE sync_node_identity SET recovery_state = NULL WHERE recovery_state = 'pending';",
                    cancellationToken: ct)).ConfigureAwait(false);
                return new SyncRecoveryState(row.RestoreGeneration, false, row.Role, row.Reason, row.StartedAtUtc, Array.Empty<Guid>());
            }
        }

        return new SyncRecoveryState(row.RestoreGeneration, true, row.Role, row.Reason, row.StartedAtUtc, awaiting);
    }

    /// <summary>
    /// Clears a pending recovery only on a row whose role is exactly 'hub', compared
    /// case-sensitively in SQL. It returns false when nothing was pending or the role differs.
    /// </summary>
    public async Task<bool> CompleteRecoveryAsync(CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        int n = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sync_node_identity SET recovery_state = NULL WHERE recovery_state = 'pending' AND recovery_role = 'hub';",
            cancellationToken: ct)).ConfigureAwait(false);
        return n > 0;
    }

    /// <summary>
    /// Hashes the 16 id bytes followed by the 8 row-version bytes with MD5 and uses the 16-byte
    /// digest as a GUID. The same (id, row_version) always gives the same message id, which lets
    /// the inbox's unique server_message_id drop rows read again.
    /// </summary>
    private static Guid DeterministicMessageId(Guid id, long rowVersion)
    {
        Span<byte> buffer = stackalloc byte[24];
        id.TryWriteBytes(buffer[..16]);
        BitConverter.TryWriteBytes(buffer[16..], rowVersion);
        return new Guid(MD5.HashData(buffer));
    }

    /// <summary>
    /// Gathers all counters and the feed state in one query. The connection is closed before
    /// GetRecoveryStateAsync opens its own. Recovery is checked only when no feed state is stored,
    /// and a pending recovery then replaces the feed state with 'recovery_pending' and a message.
    /// </summary>
    public async Task<SyncHealthSnapshot> GetHealthAsync(CancellationToken ct = default)
    {
        SyncHealthSnapshot snapshot;
        await using (var conn = _factory.CreateLocal())
        {
            snapshot = await conn.QuerySingleAsync<SyncHealthSnapshot>(new CommandDefinition(@"
SELECT
  (SELECT COUNT(*) FROM inbox_messages WHERE status = 'pending')::int      AS InboxPending,
  (SELECT COUNT(*) FROM inbox_messages WHERE status = 'blocked')::int      AS InboxBlocked,
  (SELECT COUNT(*) FROM inbox_messages WHERE status = 'quarantined')::int  AS InboxQuarantined,
  (SELECT COUNT(*) FROM inbox_messages WHERE status = 'rejected')::int     AS InboxRejected,
  (SELECT COUNT(*) FROM outbox_messages WHERE sync_state = 'pending' AND aggregate_type = ANY(@Upload))::int AS OutboxPending,
  (SELECT COUNT(*) FROM outbox_messages WHERE sync_state = 'rejected')::int AS OutboxRejected,
  (SELECT feed_state FROM sync_cursors WHERE tenant_id = @TenantId)        AS FeedState,
  (SELECT feed_error FROM sync_cursors WHERE tenant_id = @TenantId)        AS FeedError;",
                new { Upload = SyncDirectionPolicy.UploadAggregates.ToArray(), TenantId = _tenant.TenantId }, cancellationToken: ct)).ConfigureAwait(false);
        }

        SyncRecoveryState? recovery = null;
        if (snapshot.FeedState == null)
        {
            recovery = await GetRecoveryStateAsync(ct).ConfigureAwait(false);
        }

        if (recovery is { Pending: true })
        {
            string message = recovery.IsHub
                ? "Merkez yedekten geri yüklendi; kurtarma bekliyor. Şubeler yeniden taban (açılış) gönderene kadar normal sync akışı işlemez."
                : "Bu düğüm yedekten geri yüklendi; kurtarma bekliyor. Yeniden taban (açılış) tamamlanana kadar normal sync akışı işlemez.";
            // Only a hub lists the branch ids it is still waiting for.
            if (recovery.IsHub && recovery.AwaitingBranchIds.Count > 0)
            {
                message = message + " Bekleyen şubeler: " + string.Join(", ", recovery.AwaitingBranchIds) + ".";
            }

            snapshot = snapshot with { FeedState = "recovery_pending", FeedError = message };
        }

        return snapshot;
    }

    /// <summary>
    /// Applies with SyncApplyPolicy.Default.
    /// </summary>
    public Task<int> ApplyPendingInboxAsync(SyncDirection direction, CancellationToken ct = default)
    {
        return ApplyPendingInboxAsync(direction, SyncApplyPolicy.Default, ct);
    }

    /// <summary>
    /// Applies due inbox rows for one direction in a single ReadCommitted transaction and returns
    /// how many were applied. Rows are ordered by ApplyRank. Blocked rows are retried for up to 10
    /// passes. Failures are recorded once at the end, stock levels are recomputed for every applied
    /// stock movement, and the whole batch commits together.
    /// </summary>
    public async Task<int> ApplyPendingInboxAsync(SyncDirection direction, SyncApplyPolicy policy, CancellationToken ct = default)
    {
        DateTime now = _clock.UtcNow;
        await using var conn = _factory.CreateLocal();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // Set before any row is applied, because ValidateAndRewritePayload hands this scope to the
        // ownership guard.
        _applyScope = new SyncApplyScope(conn, tx);
        // The transaction-scoped advisory lock makes concurrent apply calls on this database wait
        // for each other. It is released only at commit or rollback.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('pellenex_sync_apply')::bigint);",
            transaction: tx, cancellationToken: ct)).ConfigureAwait(false);

        // Quarantined rows are selected again once their backoff has passed. SKIP LOCKED leaves
        // out rows another transaction holds. Rows of an unknown aggregate type are kept whatever
        // the direction, so they reach validation instead of waiting forever.
        var candidates = (await conn.QueryAsync<InboxApplyRow>(new CommandDefinition(@"
SELECT id AS InboxId, server_message_id AS ServerMessageId, aggregate_type AS AggregateType,
       aggregate_id AS AggregateId, operation AS Operation, payload_json::text AS PayloadJson,
       origin_seq AS OriginSeq, branch_id AS BranchId, status AS Status, attempt_count AS AttemptCount,
       server_row_version AS ServerRowVersion
FROM inbox_messages
WHERE applied_at_utc IS NULL
  AND status IN ('pending', 'blocked', 'quarantined')
  AND (next_attempt_at_utc IS NULL OR next_attempt_at_utc <= @Now)
ORDER BY COALESCE(origin_seq, server_row_version), occurred_at_utc, received_at_utc
FOR UPDATE SKIP LOCKED;",
                new { Now = now }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false))
            .ToList()
            .Where(p => SyncDirectionPolicy.For(p.AggregateType) == direction || !SyncDirectionPolicy.IsKnown(p.AggregateType))
            .ToList();
        if (candidates.Count == 0)
        {
            // Returning here disposes the transaction without committing, which rolls it back and
            // frees the advisory lock.
            return 0;
        }

        // OrderBy is stable, so rows of equal rank keep the SQL order. For example,
        // payment_methods (0) comes before sales (1), which comes before sale_items (2), and types
        // without a rank go last.
        var ordered = candidates
            .OrderBy(p => ApplyRank.TryGetValue(p.AggregateType, out int rank) ? rank : int.MaxValue)
            .ToList();
        bool isDownload = direction == SyncDirection.DownloadOnly;
        if (isDownload)
        {
            // SET LOCAL lasts only until this transaction ends, and SQL run inside it can read the
            // setting with current_setting.
            await conn.ExecuteAsync(new CommandDefinition(
                "SET LOCAL pellenex.sync_apply = 'on';", transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
        }

        // Each (tenant, branch, product, warehouse) is collected once, however many of its
        // movements were applied.
        var affectedStock = new HashSet<(Guid TenantId, Guid BranchId, Guid ProductId, Guid WarehouseId)>();
        // Holds the latest failing outcome per inbox row. A later success, stale or reject result
        // removes the entry.
        var failures = new Dictionary<Guid, (InboxApplyRow Row, Outcome Result, string? Detail)>();
        int applied = 0;
        var pending = ordered;
        // Only Blocked rows move on to the next pass. For example, row A blocked in pass 1 by row
        // B, which applied later in that pass, succeeds in pass 2.
        for (int pass = 0; pass < 10 && pending.Count > 0; pass++)
        {
            bool progress = false;
            var blocked = new List<InboxApplyRow>();
            foreach (var row in pending)
            {
                var (outcome, detail, snakeJson) = await TryApplyRowAsync(conn, tx, row, direction, isDownload, ct).ConfigureAwait(false);
                switch (outcome)
                {
                    case Outcome.Applied:
                        failures.Remove(row.InboxId);
                        await MarkInboxAsync(conn, tx, row.InboxId, InboxStatus.Applied, null, now, ct).ConfigureAwait(false);
                        if (row.AggregateType == "stock_movements" && snakeJson != null)
                        {
                            // The stock key is read from the rewritten snake_case payload that
                            // TryApplyRowAsync returns.
                            var payloadObj = JsonNode.Parse(snakeJson)!.AsObject();
                            affectedStock.Add((
                                Guid.Parse(payloadObj["tenant_id"]!.GetValue<string>()),
                                Guid.Parse(payloadObj["branch_id"]!.GetValue<string>()),
                                Guid.Parse(payloadObj["product_id"]!.GetValue<string>()),
                                Guid.Parse(payloadObj["warehouse_id"]!.GetValue<string>())));
                        }

                        applied++;
                        progress = true;
                        break;
                    // Stale and Rejected rows are final for this call and are not counted as
                    // applied.
                    case Outcome.Stale:
                        failures.Remove(row.InboxId);
                        await MarkInboxAsync(conn, tx, row.InboxId, InboxStatus.Stale, detail, now, ct).ConfigureAwait(false);
                        break;
                    case Outcome.Rejected:
                        failures.Remove(row.InboxId);
                        await MarkInboxAsync(conn, tx, row.InboxId, InboxStatus.Rejected, detail, now, ct).ConfigureAwait(false);
                        break;
                    case Outcome.Blocked:
                        // Bağımlılığı sonra gelebilir: sonraki pass'te yeniden denenir.
                        failures[row.InboxId] = (row, outcome, detail);
                        blocked.Add(row);
                        break;
                    // Schema and Error outcomes are recorded, but these rows are not retried in
                    // later passes of this call.
                    default:
                        failures[row.InboxId] = (row, outcome, detail);
                        break;
                }
            }

            // A pass with no applied row cannot unblock anything, so another pass would repeat the
            // same outcomes.
            if (!progress)
            {
                break; // bu turda hiçbir şey uygulanamadı; bağımlılıklar çözülmedi
            }

            pending = blocked;
        }

        // Runs once per row after all passes, so attempt_count grows by one per call however many
        // passes a row went through.
        foreach (var (row, outcome, detail) in failures.Values)
        {
            await MarkFailureAsync(conn, tx, row, outcome, detail, policy, now, ct).ConfigureAwait(false);
        }

        // Recomputes each stock key once, sorted by tenant, branch, warehouse and then product, so
        // every run uses the same order.
        foreach (var (tenantId, branchId, productId, warehouseId) in affectedStock
                     .OrderBy(x => x.TenantId).ThenBy(x => x.BranchId).ThenBy(x => x.WarehouseId).ThenBy(x => x.ProductId))
        {
            await Pellenex.Persistence.Repositories.StockRecompute.ExecuteAsync(conn, tx, tenantId, branchId, productId, warehouseId, now, ct).ConfigureAwait(false);
        }

        // Inbox status changes, applied rows and stock recomputes all commit together. An
        // exception before this point rolls all of them back.
        await tx.CommitAsync(ct).ConfigureAwait(false);
        return applied;
    }

    /// <summary>
    /// Lists the required columns that are missing from the payload or set to JSON null. For
    /// example, Required [id, name] with payload {"id":"…","name":null} returns [name].
    /// </summary>
    private static List<string> MissingRequiredColumns(string snakeJson, SyncStore.TableShape shape)
    {
        var obj = JsonNode.Parse(snakeJson)!.AsObject();
        return shape.RequiredColumns
            .Where(c => !obj.TryGetPropertyValue(c, out JsonNode? pp) || pp == null)
            .ToList();
    }

    /// <summary>Inbox satırının durumunu yazar; 'applied' ise uygulanma zamanını da kaydeder.</summary>
    private static async Task MarkInboxAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx,
        Guid id, string status, string? error, DateTime now, CancellationToken ct)
    {
        // error_message is replaced, so null clears it on 'applied'. last_error keeps its older
        // text when no new error is given. Stale and rejected rows keep applied_at_utc NULL, but
        // their status takes them out of the candidate query.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE inbox_messages
SET status = @Status,
    error_message = @Error,
    last_error = COALESCE(@Error, last_error),
    next_attempt_at_utc = NULL,
    applied_at_utc = CASE WHEN @Status = 'applied' THEN @Now ELSE applied_at_utc END
WHERE id = @Id;",
            new { Id = id, Status = status, Error = error, Now = now }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>Başarısız denemeyi kaydeder: şema hatasında veya deneme sınırı aşılınca karantina, aksi halde geri çekilmeyle yeniden deneme.</summary>
    private static async Task MarkFailureAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx,
        SyncStore.InboxApplyRow row, Outcome outcome, string? error, SyncApplyPolicy policy, DateTime now, CancellationToken ct)
    {
        // Worked example with MaxAttempts 5: an Error on a row with 4 earlier attempts makes
        // attempts 5 and quarantines it, with next = now + BackoffFor(5). Blocked never reaches
        // quarantine by count. A Schema outcome quarantines at once, and a row already quarantined
        // stays quarantined.
        int attempts = row.AttemptCount + 1;
        bool quarantine = outcome == Outcome.Schema
            || (outcome != Outcome.Blocked && attempts >= policy.MaxAttempts)
            || row.Status == InboxStatus.Quarantined;
        string status = quarantine ? InboxStatus.Quarantined : outcome == Outcome.Blocked ? InboxStatus.Blocked : InboxStatus.Pending;
        // A blocked row gets no next time, so the next apply call picks it up at once.
        DateTime? next = !quarantine && outcome == Outcome.Blocked ? null : now + policy.BackoffFor(attempts);
        // COALESCE keeps the first quarantine time when a quarantined row fails again.
        await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE inbox_messages
SET status = @Status,
    attempt_count = @Attempts,
    last_error = @Error,
    error_message = @Error,
    next_attempt_at_utc = @Next,
    quarantined_at_utc = CASE WHEN @Status = 'quarantined' THEN COALESCE(quarantined_at_utc, @Now) ELSE quarantined_at_utc END
WHERE id = @Id;",
            new { Id = row.InboxId, Status = status, Attempts = attempts, Error = error, Next = next, Now = now }, transaction: tx, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>
    /// Payload'ı doğrular, anahtarlarını snake_case'e çevirir ve sahiplik kuralını uygular.
    /// </summary>
    private string ValidateAndRewritePayload(SyncStore.InboxApplyRow row, Pellenex.Application.Abstractions.Sync.SyncDirection direction)
    {
        // Rejects unknown aggregates, aggregates outside the upload set during upload, and
        // operations other than insert/update/upsert/delete, where operation case is ignored. Each
        // rejection is an InvalidOperationException.
        if (!Pellenex.Application.Abstractions.Sync.SyncDirectionPolicy.IsKnown(row.AggregateType))
        {
            throw new InvalidOperationException($"Bilinmeyen sync aggregate reddedildi: {row.AggregateType}");
        }

        if (direction == Pellenex.Application.Abstractions.Sync.SyncDirection.UploadOnly
            && !Pellenex.Application.Abstractions.Sync.SyncDirectionPolicy.UploadAggregates.Contains(row.AggregateType))
        {
            throw new InvalidOperationException($"Upload apply bu aggregate için kapalı: {row.AggregateType}");
        }

        string op = row.Operation.ToLowerInvariant();
        if (op is not ("insert" or "update" or "upsert" or "delete"))
        {
            throw new InvalidOperationException($"Bilinmeyen sync operasyonu reddedildi: {row.Operation}");
        }

        // Only top-level keys are renamed, so the id and tenant_id checks below see snake_case
        // names.
        string snakeJson = RewriteKeysToSnake(row.PayloadJson);

        var obj = JsonNode.Parse(snakeJson)?.AsObject()
            ?? throw new InvalidOperationException("Sync payload JSON nesnesi olmalı.");
        // The payload's id must equal the envelope's aggregate id, and its tenant must equal the
        // active tenant.
        if (ReadGuid(obj, "id") != row.AggregateId)
        {
            throw new InvalidOperationException("Sync payload id değeri zarf aggregate_id ile uyuşmuyor.");
        }

        if (ReadGuid(obj, "tenant_id") != _tenant.TenantId)
        {
            throw new InvalidOperationException("Sync payload tenant_id aktif tenant ile uyuşmuyor.");
        }

        // The guard receives the parsed object and the JSON and returns the JSON to apply, which
        // may differ from what it was given.
        snakeJson = SyncOwnershipGuard.Enforce(
            _applyScope, _tenant.TenantId, row.InboxId, row.AggregateType, row.AggregateId,
            op, obj, snakeJson, direction, row.OriginSeq, row.ServerRowVersion);

        return snakeJson;
    }

    /// <summary>
    /// The value must be present, not null, and a JSON string that parses as a GUID. Otherwise an
    /// exception names the key.
    /// </summary>
    private static Guid ReadGuid(JsonObject obj, string key)
    {
        if (!obj.TryGetPropertyValue(key, out JsonNode? node) || node is null)
        {
            throw new InvalidOperationException($"Sync payload zorunlu alanı eksik: {key}");
        }

        return Guid.TryParse(node.GetValue<string>(), out Guid value)
            ? value
            : throw new InvalidOperationException($"Sync payload alanı geçersiz GUID: {key}");
    }

    /// <summary>
    /// Builds an idempotent upsert. jsonb_populate_record on a NULL base ignores keys that are not
    /// columns and sets missing columns to NULL. The SET list skips id and any local-only columns,
    /// so for example products.fiscal_section_no takes the payload value on insert but keeps its
    /// local value on update. On download, a row that is not older than the incoming one is left
    /// untouched, because DO UPDATE … WHERE evaluates to false.
    /// </summary>
    internal static string BuildUpsertSql(string table, string[] cols, bool isDownload)
    {
        var localOnly = LocalOnlyColumns.TryGetValue(table, out var lo) ? lo : [];
        var sets = string.Join(", ", cols.Where(c => c != "id" && !localOnly.Contains(c)).Select(c => $"{c} = EXCLUDED.{c}"));

        // Download'da satır yalnızca gelen sürüm daha yeniyse güncellenir.
        var versionGuard = !isDownload ? string.Empty
            : SyncOwnershipPolicy.UsesHqRevision(table) && cols.Contains("hq_row_version")
            ? $"\nWHERE COALESCE({table}.hq_row_version, 0) < EXCLUDED.hq_row_version"
            : $"\nWHERE {table}.row_version < EXCLUDED.row_version";

        return $@"
INSERT INTO {table}
SELECT (r).* FROM jsonb_populate_record(NULL::{table}, @P::jsonb) AS r
ON CONFLICT (id) DO UPDATE SET {sets}{versionGuard};";
    }

    /// <summary>
    /// Soft-deletes by setting is_deleted, and fails for tables that lack that column.
    /// updated_at_utc falls back to the current UTC time and updated_by keeps its old value when
    /// the payload has none. The row is matched by both id and tenant_id from the payload, so a
    /// missing id matches nothing. No version guard is applied.
    /// </summary>
    private static string BuildDeleteSql(string table, string[] cols)
    {
        if (!cols.Contains("is_deleted"))
        {
            throw new InvalidOperationException($"Delete apply için is_deleted kolonu yok: {table}");
        }

        var sets = new List<string> { "is_deleted = true" };
        if (cols.Contains("updated_at_utc"))
        {
            sets.Add("updated_at_utc = COALESCE(NULLIF(@P::jsonb->>'updated_at_utc', '')::timestamp, NOW() AT TIME ZONE 'utc')");
        }

        if (cols.Contains("updated_by"))
        {
            sets.Add("updated_by = COALESCE(NULLIF(@P::jsonb->>'updated_by', '')::uuid, updated_by)");
        }

        return $@"
UPDATE {table}
SET {string.Join(", ", sets)}
WHERE id = NULLIF(@P::jsonb->>'id', '')::uuid
  AND tenant_id = NULLIF(@P::jsonb->>'tenant_id', '')::uuid;";
    }

    /// <summary>C# PascalCase anahtarları snake_case'e çevirir (tenant_id, row_version, updated_at_utc, vs.)</summary>
    private static string RewriteKeysToSnake(string payloadJson)
    {
        // Each value is detached from the source object before it is added to the new one, because
        // a JsonNode can have only one parent. ToList takes a snapshot so that removing keys does
        // not disturb the loop. If two keys map to the same snake name, the later one wins.
        var node = JsonNode.Parse(payloadJson)!.AsObject();
        var renamed = new JsonObject();
        foreach (KeyValuePair<string, JsonNode?> prop in node.ToList())
        {
            JsonNode? value = prop.Value;
            node.Remove(prop.Key);
            renamed[ToSnake(prop.Key)] = value;
        }

        return renamed.ToJsonString();
    }

    /// <summary>
    /// Puts an underscore before each uppercase letter except the first character and lowercases
    /// it. For example, "UpdatedAtUtc" becomes "updated_at_utc", "HQRowVersion" becomes
    /// "h_q_row_version", and names already in snake_case stay the same.
    /// </summary>
    private static string ToSnake(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (char.IsUpper(c))
            {
                if (i > 0)
                {
                    sb.Append('_');
                }

                sb.Append(char.ToLowerInvariant(c));
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Applied, Stale and Rejected settle a row within the call. Blocked is retried in the next
    /// pass. Schema leads to immediate quarantine, and Error to a retry with backoff.
    /// </summary>
    private enum Outcome { Applied, Stale, Rejected, Blocked, Schema, Error }
    /// <summary>
    /// An outbox row in the feed query. XactId is the xid8 converted to bigint and becomes the next
    /// cursor.
    /// </summary>
    private sealed record FeedRow(
        Guid Id,
        long XactId,
        string AggregateType,
        Guid AggregateId,
        DateTime OccurredAtUtc);

    /// <summary>
    /// Maps the single sync_node_identity row. A non-'pending' State means no recovery is in
    /// progress.
    /// </summary>
    private sealed record RecoveryRow(
        Guid? RestoreGeneration,
        string State,
        string Role,
        string? Reason,
        DateTime? StartedAtUtc);

    /// <summary>
    /// Columns keeps the table's ordinal order, and RequiredColumns is the NOT NULL subset without
    /// row_version.
    /// </summary>
    private sealed record TableShape(string[] Columns, string[] RequiredColumns);

    /// <summary>
    /// Filled from the aliased columns of the candidate query. OriginSeq is null for rows that come
    /// from the server feed.
    /// </summary>
    private sealed record InboxApplyRow(
        Guid InboxId,
        Guid ServerMessageId,
        string AggregateType,
        Guid AggregateId,
        string Operation,
        string PayloadJson,
        long? OriginSeq,
        Guid? BranchId,
        string Status,
        int AttemptCount,
        long ServerRowVersion);

    /// <summary>Inbox satır durumları.</summary>
    private static class InboxStatus
    {
        /// <summary>
        /// These strings must match the literals that several SQL statements above write and filter
        /// on directly.
        /// </summary>
        public const string Pending = "pending";
        public const string Applied = "applied";
        public const string Stale = "stale";
        public const string Blocked = "blocked";
        public const string Quarantined = "quarantined";
        public const string Rejected = "rejected";
    }
}
