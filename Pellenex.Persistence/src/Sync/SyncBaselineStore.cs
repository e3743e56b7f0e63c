/*
 * Opens a sync baseline for one branch in a single RepeatableRead transaction, so that branch data
 * up to now becomes the new starting point. RunAsync checks the request, then calls RunOnceAsync
 * again after serialization failures or deadlocks. RunOnceAsync locks the outbox and cash sessions
 * and takes the highest outbox origin_seq as H. It supersedes pending queue rows up to H, writes
 * stock adjustment movements and party balance baseline rows, then enqueues the branch's rows as
 * upsert messages tagged with a new baseline id. It records a sync_baselines row, clears pending
 * non-hub recovery flags and resets feed cursors before committing; OwnershipFilter supplies the
 * branch predicate that EnqueueAsync uses.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Dapper;
using Npgsql;

namespace Pellenex.Persistence.Sync;

/// <summary>
/// "Bugünden Başlat" — sync açılışı. TEK işlemde (RepeatableRead; outbox tarafı ExclusiveLock): takas-seq sınırı H →
/// H'ye kadar bekleyen kuyruk superseded → stok açılış düzeltmesi + cari taban satırları → şube verisi kuyruğa →
/// açılış kaydı → feed imleçleri sıfırlanır. 40001/40P01 → 3 denemeye kadar sınırlı yeniden; her durumda
/// tüm-veya-hiç (hata → rollback).
/// </summary>
internal sealed class SyncBaselineStore(
    INpgsqlConnectionFactory factory,
    ITenantContext tenant,
    IClock clock) : ISyncBaselineStore
{
    /// <summary>
    /// Counts every try, the first included: RunOnceAsync runs at most three times, and the third
    /// 40001/40P01 escapes the catch filter to the caller.
    /// </summary>
    private const int MaxAttempts = 3;

    /// <summary>
    /// Used only when a pending non-hub recovery exists, to move new origin_seq values far above
    /// the old range; with last_value 500 and H 800 the sequence is set to 1_000_000_800.
    /// </summary>
    internal const long RestoreSeqJump = 1_000_000_000L;

    /// <summary>
    /// Both request checks return a failure result before any connection is opened, so a bad
    /// request never touches the database.
    /// </summary>
    public async Task<SyncBaselineResult> RunAsync(SyncBaselineRequest request, CancellationToken ct = default)
    {
        if (request.BranchId == Guid.Empty)
        {
            return SyncBaselineResult.Fail("Şube kimliği (Sync:BranchId) ayarlı değil; açılış yapılamaz.");
        }

        if (string.IsNullOrWhiteSpace(request.BackupReference))
        {
            return SyncBaselineResult.Fail("Yedek alınmadan açılış yapılamaz. Önce yedek alın ve yedek dosyasını belirtin.");
        }

        // The loop has no exit condition; it ends by returning a result or by an exception that
        // the catch filter does not match.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await RunOnceAsync(request, ct).ConfigureAwait(false);
            }
            catch (PostgresException ex) when (ex.SqlState is "40001" or "40P01" && attempt < MaxAttempts)
            {
                // Backoff grows per attempt, 200 ms and then 400 ms; a cancelled token throws here
                // instead of retrying.
                await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Each call uses a fresh connection and transaction, so a retried attempt starts again from
    /// the first lock with nothing left over from the failed one.
    /// </summary>
    private async Task<SyncBaselineResult> RunOnceAsync(SyncBaselineRequest request, CancellationToken ct)
    {
        await using var conn = factory.CreateLocal();
        await conn.OpenAsync(ct).ConfigureAwait(false);
        // RepeatableRead gives every read in the attempt the same snapshot, so H, the movement
        // sums and the party nets agree; write conflicts show up as 40001, which RunAsync retries.
        var tx = await conn.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            // EXCLUSIVE mode still allows plain reads but blocks other writers to the outbox until
            // commit, so no new queue rows can land between reading H and the later enqueues.
            await Exec(conn, tx, "LOCK TABLE outbox_messages IN EXCLUSIVE MODE;", null, ct).ConfigureAwait(false);
            // SHARE mode blocks inserts and updates on cash_sessions, so the open-session check
            // below stays true until commit.
            await Exec(conn, tx, "LOCK TABLE cash_sessions IN SHARE MODE;", null, ct).ConfigureAwait(false);

            // One parameter bag is shared by all statements; H, BaselineId and the summary values
            // are added later, so a statement that uses them must run after its Add.
            var p = new DynamicParameters(new
            {
                T = tenant.TenantId,
                B = request.BranchId,
                Now = clock.UtcNow,
                By = request.RequestedBy
            });

            var branchExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS(SELECT 1 FROM branches WHERE id = @B AND tenant_id = @T AND is_deleted = false);",
                p, tx, cancellationToken: ct)).ConfigureAwait(false);
            // Every early failure goes through FailAsync, which rolls back, although nothing has
            // been written yet.
            if (!branchExists)
            {
                return await FailAsync(tx, $"Şube bulunamadı: {request.BranchId}.", ct).ConfigureAwait(false);
            }

            var openSessions = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                """
                SELECT COUNT(*)::int FROM cash_sessions
                WHERE tenant_id = @T AND branch_id = @B AND closed_at_utc IS NULL AND is_deleted = false;
                """,
                p, tx, cancellationToken: ct)).ConfigureAwait(false);
            // Any open, non-deleted session for the branch stops the baseline; the count is shown
            // in the message.
            if (openSessions > 0)
            {
                return await FailAsync(tx, $"Açık kasa oturumu var ({openSessions}). Tüm vardiyaları kapatıp açılışı yeniden deneyin; hiçbir değişiklik yapılmadı.", ct).ConfigureAwait(false);
            }

            // --- sınır ve kapatma.
            var h = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COALESCE(MAX(origin_seq), 0) FROM outbox_messages;",
                p, tx, cancellationToken: ct)).ConfigureAwait(false);
            // H spans the whole outbox table, not just this tenant, and is 0 when the table is
            // empty because of the COALESCE.
            p.Add("H", h);

            // Only rows still pending at or below H change; an existing processed_at_utc is kept,
            // and the affected count is reported and stored as superseded_count.
            var superseded = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE outbox_messages
                SET sync_state = 'superseded', processed_at_utc = COALESCE(processed_at_utc, @Now)
                WHERE origin_seq <= @H AND sync_state = 'pending';
                """,
                p, tx, cancellationToken: ct)).ConfigureAwait(false);

            // Bekleyen (hub olmayan) kurtarma varsa seq, kurtarma sırasında üretilen aralığın üstüne atlatılır.
            var hasSeqGap = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
                SELECT EXISTS(SELECT 1 FROM sync_node_identity WHERE recovery_state = 'pending' AND COALESCE(recovery_role, 'branch') <> 'hub');
                """,
                cancellationToken: ct, transaction: tx)).ConfigureAwait(false);
            if (hasSeqGap)
            {
                // GREATEST keeps the sequence from moving backwards when its last_value is already
                // above H.
                await conn.ExecuteAsync(new CommandDefinition(
                    "SELECT setval('outbox_origin_seq', GREATEST((SELECT last_value FROM outbox_origin_seq), @H) + @Jump);",
                    new { H = h, Jump = RestoreSeqJump }, tx, cancellationToken: ct)).ConfigureAwait(false);
            }

            // --- stok açılış düzeltmesi (stok seviyesi ile hareket toplamı arasındaki fark).
            var stockAdjustments = await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO stock_movements
                    (id, tenant_id, branch_id, product_id, warehouse_id, type, quantity, ref_document_type, occurred_at_utc, note,
                     created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
                SELECT gen_random_uuid(), l.tenant_id, l.branch_id, l.product_id, l.warehouse_id, 'Adjustment', l.quantity - COALESCE(m.q, 0),
                       'StockAdjustment', @Now, 'Açılış', @Now, @By, @Now, @By, false
                FROM stock_levels l
                LEFT JOIN (
                    SELECT product_id, warehouse_id, SUM(quantity) AS q FROM stock_movements
                    WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false GROUP BY product_id, warehouse_id
                ) m ON m.product_id = l.product_id AND m.warehouse_id = l.warehouse_id
                WHERE l.tenant_id = @T AND l.branch_id = @B AND l.is_deleted = false AND l.quantity <> COALESCE(m.q, 0);
                """,
                p, tx, cancellationToken: ct)).ConfigureAwait(false);

            // --- taban satırları: müşteri/tedarikçi bakiyesi ve defter neti.
            var baselineId = Guid.NewGuid();
            // The single baseline id ties the party rows, the sync_baselines row and every outbox
            // message from this run together.
            p.Add("BaselineId", baselineId);
            // Customer net is on-account payments on this branch's sales, minus all customer
            // payments, plus all adjustments; for example 150 − 50 + 10 = 110. Supplier net is
            // on-account invoices of this branch minus all supplier payments. A party gets a row
            // only if its stored balance or its net is non-zero.
            var partyRows = await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO party_balance_baselines
                    (id, tenant_id, branch_id, baseline_id, party_type, customer_id, supplier_id, amount, ledger_net, as_of_seq,
                     created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
                SELECT gen_random_uuid(), @T, @B, @BaselineId, 'Customer', c.id, NULL, c.balance, l.net, @H, @Now, @By, @Now, @By, false
                FROM customers c
                CROSS JOIN LATERAL (SELECT
                    COALESCE((SELECT SUM(py.amount) FROM payments py JOIN sales s ON s.id = py.sale_id
                              WHERE s.customer_id = c.id AND s.branch_id = @B AND py.method = 'OnAccount'
                                AND py.is_deleted = false AND s.is_deleted = false), 0)
                  - COALESCE((SELECT SUM(cp.amount) FROM customer_payments cp WHERE cp.customer_id = c.id AND cp.is_deleted = false), 0)
                  + COALESCE((SELECT SUM(a.amount) FROM customer_balance_adjustments a WHERE a.customer_id = c.id AND a.is_deleted = false), 0) AS net) l
                WHERE c.tenant_id = @T AND c.is_deleted = false AND (c.balance <> 0 OR l.net <> 0)
                UNION ALL
                SELECT gen_random_uuid(), @T, @B, @BaselineId, 'Supplier', NULL, s.id, s.balance, l.net, @H, @Now, @By, @Now, @By, false
                FROM suppliers s
                CROSS JOIN LATERAL (SELECT
                    COALESCE((SELECT SUM(pi.grand_total) FROM purchase_invoices pi
                              WHERE pi.supplier_id = s.id AND pi.branch_id = @B AND pi.is_on_account = true AND pi.is_deleted = false), 0)
                  - COALESCE((SELECT SUM(sp.amount) FROM supplier_payments sp WHERE sp.supplier_id = s.id AND sp.is_deleted = false), 0) AS net) l
                WHERE s.tenant_id = @T AND s.is_deleted = false AND (s.balance <> 0 OR l.net <> 0);
                """,
                p, tx, cancellationToken: ct)).ConfigureAwait(false);

            // Only data tables that got at least one row are recorded here; the two baseline
            // tables are set later even when their count is 0.
            var rowsByTable = new Dictionary<string, int>(StringComparer.Ordinal);

            // --- kuyruğa döküm (FK sırası; ardından sıralı diğer yükleme tabloları, Special tablolar hariç).
            var tables = Order.Concat(SyncDirectionPolicy.UploadAggregates
                .Where(t => !Order.Contains(t) && !Special.Contains(t))
                .OrderBy(t => t));
            // Tables in Order are enqueued first and always, whether or not they are upload
            // aggregates; the remaining upload aggregates follow alphabetically. Special tables
            // are skipped because both baseline tables are enqueued afterwards by baseline id.
            foreach (var table in tables)
            {
                // The alias x matches the inner alias in EnqueueAsync, and depth 0 starts the
                // parent chain.
                var inserted = await EnqueueAsync(conn, tx, table, OwnershipFilter(table, "x", 0), p, ct).ConfigureAwait(false);
                if (inserted > 0)
                {
                    rowsByTable[table] = inserted;
                }
            }

            // Totals are read after the stock adjustments were inserted, so they include them; a
            // level of 12 with movements summing to 9 gets a +3 row, and that pair then adds 12 to
            // StockQuantityTotal.
            var totals = await conn.QuerySingleAsync<BaselineTotals>(new CommandDefinition(
                """
                SELECT
                  (SELECT COUNT(*) FROM sales WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false) AS SalesCount,
                  (SELECT COALESCE(SUM(grand_total), 0) FROM sales WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false) AS SalesTotal,
                  (SELECT COALESCE(SUM(py.amount), 0) FROM payments py JOIN sales s ON s.id = py.sale_id
                     WHERE s.tenant_id = @T AND s.branch_id = @B AND py.is_deleted = false) AS PaymentsTotal,
                  (SELECT COALESCE(SUM(amount), 0) FROM party_balance_baselines WHERE baseline_id = @BaselineId AND party_type = 'Customer') AS CustomerBalanceTotal,
                  (SELECT COALESCE(SUM(amount), 0) FROM party_balance_baselines WHERE baseline_id = @BaselineId AND party_type = 'Supplier') AS SupplierBalanceTotal,
                  (SELECT COALESCE(SUM(quantity), 0) FROM stock_movements WHERE tenant_id = @T AND branch_id = @B AND is_deleted = false) AS StockQuantityTotal;
                """,
                p, tx, cancellationToken: ct)).ConfigureAwait(false);
            // Taken before the two baseline enqueues, so the stored Rows counts data tables only,
            // while the returned count also includes those two tables.
            var totalStaged = rowsByTable.Values.Sum();

            p.Add("Backup", request.BackupReference.Trim());
            p.Add("Superseded", superseded);
            p.Add("Rows", totalStaged);
            // The Enqueued map serialized here still lacks the party_balance_baselines and
            // sync_baselines entries added below.
            p.Add("Summary", JsonSerializer.Serialize(new { HighWater = h, Enqueued = rowsByTable, BaselineRows = partyRows, StockAdjustments = stockAdjustments, Totals = totals }));
            await Exec(conn, tx,
                """
                INSERT INTO sync_baselines
                    (id, tenant_id, branch_id, as_of_seq, backup_reference, superseded_count, baseline_rows, summary_json,
                     created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
                VALUES (@BaselineId, @T, @B, @H, @Backup, @Superseded, @Rows, @Summary::jsonb, @Now, @By, @Now, @By, false);
                """, p, ct).ConfigureAwait(false);

            // These two enqueues must follow the sync_baselines insert; the id filter finds only
            // this run's rows.
            rowsByTable["party_balance_baselines"] = await EnqueueAsync(conn, tx, "party_balance_baselines", "x.baseline_id = @BaselineId", p, ct).ConfigureAwait(false);
            rowsByTable["sync_baselines"] = await EnqueueAsync(conn, tx, "sync_baselines", "x.id = @BaselineId", p, ct).ConfigureAwait(false);

            // Bekleyen (hub olmayan) kurtarma işaretleri temizlenir.
            await Exec(conn, tx,
                """
                UPDATE sync_node_identity SET recovery_state = NULL
                WHERE recovery_state = 'pending' AND COALESCE(recovery_role, 'branch') <> 'hub';
                """, null, ct).ConfigureAwait(false);

            // Feed position fields are cleared for every cursor of the tenant, not only this
            // branch's.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE sync_cursors
                SET last_xact_id = NULL, last_feed_id = NULL, feed_epoch = NULL, feed_state = NULL, feed_error = NULL
                WHERE tenant_id = @T;
                """,
                p, tx, cancellationToken: ct)).ConfigureAwait(false);

            await tx.CommitAsync(ct).ConfigureAwait(false);
            // The returned count sums the data tables and the two baseline enqueues.
            return new SyncBaselineResult(true, null, baselineId, h, superseded, rowsByTable.Values.Sum(), rowsByTable, partyRows, stockAdjustments);
        }
        finally
        {
            // If an exception occurs, the transaction is disposed without a commit, so nothing
            // from the attempt is kept; after FailAsync it has already been rolled back.
            await tx.DisposeAsync();
        }
    }

    // Entity'nin şubeye kapsamı: o şubenin satırları + (bounded) sahiplerinin şubesi.
    private static string OwnershipFilter(string table, string alias, int depth)
    {
        // A branch-scoped table matches on its own branch_id; otherwise the filter follows the
        // parent's foreign key into a subquery, and the parent is checked the same way.
        if (SyncOwnershipPolicy.BranchScoped.Contains(table))
        {
            return $"{alias}.branch_id = @B";
        }

        if (SyncOwnershipPolicy.ParentOf.TryGetValue(table, out var spec) && depth < 4)
        {
            // Aliases p0 to p3 differ per level, so nested subqueries do not shadow the outer
            // alias.
            var next = $"p{depth}";
            return $"{alias}.{spec.ForeignKey} IN (SELECT {next}.id FROM {spec.ParentTable} {next} WHERE {OwnershipFilter(spec.ParentTable, next, depth + 1)})";
        }

        // Tables with no policy entry, or whose parent chain exceeds four levels, get no branch
        // filter, so only the tenant condition applies.
        return "true";
    }

    private static async Task<int> EnqueueAsync(DbConnection conn, DbTransaction tx, string table, string filter, DynamicParameters p, CancellationToken ct)
    {
        // Each matching row becomes one upsert message carrying the whole row as JSON. Its branch
        // is always @B, retry_count is 0 and realtime_dispatched_at_utc is now, and rows are
        // selected in id order.
        var sql = $"""

            INSERT INTO outbox_messages
                (id, tenant_id, branch_id, aggregate_type, aggregate_id, operation, payload_json, occurred_at_utc, retry_count,
                 baseline_id, realtime_dispatched_at_utc)
            SELECT gen_random_uuid(), x.tenant_id, @B, '{table}', x.id, 'upsert', to_jsonb(x), @Now, 0, @BaselineId, @Now
            FROM (SELECT * FROM {table} x WHERE x.tenant_id = @T AND {filter} ORDER BY x.id) x;
            """;
        // The result is the number of outbox rows inserted for this table.
        return await conn.ExecuteAsync(new CommandDefinition(sql, p, tx, cancellationToken: ct)).ConfigureAwait(false);
    }

    private static Task<int> Exec(DbConnection conn, DbTransaction tx, string sql, object? p, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(sql, p, tx, cancellationToken: ct));

    /// <summary>
    /// Rolls back first and then returns the failure; the transaction is still disposed by the
    /// caller's finally.
    /// </summary>
    private static async Task<SyncBaselineResult> FailAsync(DbTransaction tx, string error, CancellationToken ct)
    {
        await tx.RollbackAsync(ct).ConfigureAwait(false);
        return SyncBaselineResult.Fail(error);
    }

    // FK sırası.
    private static readonly string[] Order =
    [
        "warehouses", "terminals", "cash_sessions", "income_expense_types",
        "sales", "refunds", "kitchen_tickets", "purchase_invoices", "stock_counts", "stock_movements", "cash_movements",
        "supplier_payments", "customer_payments", "customer_balance_adjustments", "income_expense_entries",
        "sale_items", "payments", "refund_items", "kitchen_ticket_items", "stock_count_items", "purchase_invoice_items",
        "sale_discounts", "customer_consents", "loyalty_ledger", "sale_tips"
    ];

    /// <summary>
    /// Only the two baseline tables are enqueued elsewhere in this class; sync_branch_summaries is
    /// just excluded.
    /// </summary>
    private static readonly HashSet<string> Special = new(StringComparer.Ordinal)
    {
        "sync_branch_summaries", "sync_baselines", "party_balance_baselines"
    };

    /// <summary>
    /// Dapper maps the column aliases of the totals query onto these properties by name, and the
    /// object is serialized into the summary JSON.
    /// </summary>
    private sealed class BaselineTotals
    {
        /// <summary>
        /// long matches the bigint returned by COUNT(*).
        /// </summary>
        public long SalesCount { get; set; }

        public decimal SalesTotal { get; set; }

        public decimal PaymentsTotal { get; set; }

        public decimal CustomerBalanceTotal { get; set; }

        public decimal SupplierBalanceTotal { get; set; }

        public decimal StockQuantityTotal { get; set; }
    }
}
