using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Dapper;

namespace Pellenex.Persistence.Sync;

// Reads HQ-side data across branches on the local connection. Branch discovery is "has synced data OR has a pull
// credential", so a freshly registered, not-yet-synced branch still appears. Every joined table is scoped explicitly
// to the tenant-filtered branch row.
internal sealed class HqBranchStore : IHqBranchStore
{
    private readonly INpgsqlConnectionFactory _factory;
    private readonly ITenantContext _tenant;

    public HqBranchStore(INpgsqlConnectionFactory factory, ITenantContext tenant)
    {
        _factory = factory;
        _tenant = tenant;
    }

    /// <summary>
    /// Branches come back ordered by code, then name.
    /// </summary>
    public Task<IReadOnlyList<HqBranchRaw>> ListAsync(DateOnly todayUtc, CancellationToken ct = default) =>
        QueryAsync(null, todayUtc, ct);

    /// <summary>
    /// Null when the branch is outside the tenant, deleted, or has neither inbox messages nor a
    /// credential, since the list filter applies here too.
    /// </summary>
    public async Task<HqBranchRaw?> GetAsync(Guid branchId, DateOnly todayUtc, CancellationToken ct = default) =>
        (await QueryAsync(branchId, todayUtc, ct).ConfigureAwait(false)).FirstOrDefault();

    public async Task<int?> GetLatestHqMenuVersionAsync(CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        // MAX over no rows yields NULL, so this returns null when the tenant has no live HQ
        // publication.
        const string sql = "SELECT MAX(version) FROM menu_publications WHERE tenant_id = @T AND is_hq = true AND is_deleted = false;";
        return await conn.ExecuteScalarAsync<int?>(new CommandDefinition(sql, new { T = _tenant.TenantId }, cancellationToken: ct)).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<HqBranchRaw>> QueryAsync(Guid? id, DateOnly today, CancellationToken ct)
    {
        await using var conn = _factory.CreateLocal();
        // A null Id lists every qualifying branch. Today is passed as midnight of the date to
        // compare with business_date.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(Sql,
            new { T = _tenant.TenantId, Id = id, Today = today.ToDateTime(TimeOnly.MinValue) },
            cancellationToken: ct)).ConfigureAwait(false);
        // The mapped list is fully built before the connection is disposed.
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// A run id means the lateral found a run row, so its status, run time and dates are taken as
    /// present; a missing difference count becomes 0.
    /// </summary>
    private static HqBranchRaw Map(Row r) => new(
        BranchId: r.BranchId, Code: r.Code, Name: r.Name, IsActive: r.IsActive,
        LastDataAtUtc: r.LastDataAtUtc, LastPushAtUtc: r.LastPushAtUtc,
        StatusReportedAtUtc: r.StatusReportedAtUtc, LastPullAtUtc: r.LastPullAtUtc,
        OutboxBacklog: r.OutboxBacklog, OutboxRejected: r.OutboxRejected,
        QuarantinedCount: r.QuarantinedCount, BlockedCount: r.BlockedCount, RejectedCount: r.RejectedCount,
        BranchMenuVersion: r.BranchMenuVersion, FeedState: r.FeedState,
        LastReconcile: r.ReconcileRunId is { } rid
            ? new HqReconcileInfo(rid, r.ReconcileStatus!, r.ReconcileDifferenceCount ?? 0,
                r.ReconcileRunAtUtc!.Value, r.ReconcileFrom!.Value, r.ReconcileTo!.Value)
            : null,
        Today: ParseToday(r));

    // Today's local operational summary from the branch's own summary row. The LEFT JOIN on sync_branch_summaries
    // is scoped to (tenant, branch, business_date = today) and is_deleted = false.
    private static HqTodaySummary? ParseToday(Row r)
    {
        if (string.IsNullOrEmpty(r.TodaySummaryJson))
        {
            return null;
        }
        SyncSummary? summary;
        // Malformed JSON gives this branch no summary instead of failing the whole listing.
        try { summary = JsonSerializer.Deserialize<SyncSummary>(r.TodaySummaryJson!, Json); }
        catch (JsonException) { return null; }
        // The JSON literal null deserializes to null and is treated like a missing row.
        if (summary is null)
        {
            return null;
        }

        // Only sales lines other than the non-revenue "sales:Voided", and every payment method line.
        var sales = summary.Lines.Where(l => l.Key.StartsWith("sales:", StringComparison.Ordinal)
                                             && !l.Key.Equals("sales:Voided", StringComparison.Ordinal)).ToList();
        // The method is the key after the prefix, so "payments:Cash" becomes "Cash". Ordinal
        // ordering keeps the list stable across calls.
        var byMethod = summary.Lines
            .Where(l => l.Key.StartsWith("payments:", StringComparison.Ordinal))
            .Select(l => new HqPaymentTotal(l.Key["payments:".Length..], l.Count, l.Amount))
            .OrderBy(p => p.Method, StringComparer.Ordinal)
            .ToList();

        // The business date comes from the summary itself, not from @Today. For lines
        // sales:Paid (3, 30.00) and sales:Voided (1, 5.00), the totals are 3 sales and
        // 30.00. A missing generation time becomes DateTime.MinValue.
        return new HqTodaySummary(
            Day: summary.From,
            SalesCount: sales.Sum(s => s.Count),
            SalesTotal: sales.Sum(s => s.Amount),
            Payments: byMethod,
            GeneratedAtUtc: r.TodayGeneratedAtUtc ?? DateTime.MinValue);
    }

    /// <summary>
    /// Web defaults read camelCase property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Property names match the SQL aliases for Dapper's mapping. The inbox counts are never null
    /// because the query coalesces them to 0. Status, reconciliation and summary fields are null
    /// when their LEFT JOIN finds no row.
    /// </summary>
    private sealed class Row
    {
        public Guid BranchId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public DateTime? LastDataAtUtc { get; set; }
        public DateTime? LastPushAtUtc { get; set; }
        public DateTime? StatusReportedAtUtc { get; set; }
        public DateTime? LastPullAtUtc { get; set; }
        public int? OutboxBacklog { get; set; }
        public int? OutboxRejected { get; set; }
        public int QuarantinedCount { get; set; }
        public int BlockedCount { get; set; }
        public int RejectedCount { get; set; }
        public int? BranchMenuVersion { get; set; }
        public string? FeedState { get; set; }
        public Guid? ReconcileRunId { get; set; }
        public string? ReconcileStatus { get; set; }
        public int? ReconcileDifferenceCount { get; set; }
        public DateTime? ReconcileRunAtUtc { get; set; }
        public DateOnly? ReconcileFrom { get; set; }
        public DateOnly? ReconcileTo { get; set; }
        public string? TodaySummaryJson { get; set; }
        public DateTime? TodayGeneratedAtUtc { get; set; }
    }

    // inb/rr are LEFT JOIN LATERALs; st and sm are plain LEFT JOINs scoped to (tenant, branch) and is_deleted=false;
    // rr picks the latest reconciliation run per (tenant, branch); @Today is HQ's current UTC business date.
    private const string Sql = """

        SELECT b.id AS BranchId, b.code AS Code, b.name AS Name, b.is_active AS IsActive,
               inb.last_data AS LastDataAtUtc, inb.last_push AS LastPushAtUtc,
               st.reported_at_utc AS StatusReportedAtUtc, st.last_pull_at_utc AS LastPullAtUtc,
               st.outbox_backlog AS OutboxBacklog, st.outbox_rejected AS OutboxRejected,
               COALESCE(inb.quarantined, 0) AS QuarantinedCount, COALESCE(inb.blocked, 0) AS BlockedCount,
               COALESCE(inb.rejected, 0) AS RejectedCount,
               st.hq_menu_version AS BranchMenuVersion, st.feed_state AS FeedState,
               rr.id AS ReconcileRunId, rr.status AS ReconcileStatus, rr.difference_count AS ReconcileDifferenceCount,
               rr.run_at_utc AS ReconcileRunAtUtc, rr.from_date AS ReconcileFrom, rr.to_date AS ReconcileTo,
               sm.summary_json::text AS TodaySummaryJson, sm.generated_at_utc AS TodayGeneratedAtUtc
        FROM branches b
        LEFT JOIN LATERAL (
            SELECT MAX(i.occurred_at_utc) FILTER (WHERE i.status IN ('applied', 'stale')) AS last_data,
                   MAX(i.received_at_utc) AS last_push,
                   COUNT(*) FILTER (WHERE i.status = 'quarantined')::int AS quarantined,
                   COUNT(*) FILTER (WHERE i.status = 'blocked')::int AS blocked,
                   COUNT(*) FILTER (WHERE i.status = 'rejected')::int AS rejected,
                   COUNT(*)::int AS total
            FROM inbox_messages i WHERE i.branch_id = b.id
        ) inb ON true
        LEFT JOIN sync_branch_status st ON st.tenant_id = b.tenant_id AND st.branch_id = b.id AND st.is_deleted = false
        LEFT JOIN LATERAL (
            SELECT r.id, r.status, r.difference_count, r.run_at_utc, r.from_date, r.to_date
            FROM sync_reconciliation_runs r WHERE r.tenant_id = b.tenant_id AND r.branch_id = b.id
            ORDER BY r.run_at_utc DESC LIMIT 1
        ) rr ON true
        LEFT JOIN sync_branch_summaries sm ON sm.tenant_id = b.tenant_id AND sm.branch_id = b.id
            AND sm.business_date = @Today AND sm.is_deleted = false
        WHERE b.tenant_id = @T AND b.is_deleted = false
          AND (@Id::uuid IS NULL OR b.id = @Id)
          AND (inb.total > 0 OR EXISTS (SELECT 1 FROM sync_branch_credentials c WHERE c.branch_id = b.id))
        ORDER BY b.code, b.name;
        """;
}
