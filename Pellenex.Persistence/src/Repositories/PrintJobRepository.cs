/*
 * Stores print jobs in the print_jobs table through Dapper on the unit of work's connection and
 * transaction. Every statement is limited to the current tenant, and all of them except
 * InsertAsync also skip soft-deleted rows. Status changes such as claiming, stale recovery and
 * bulk resolution happen in a single UPDATE … RETURNING, and each returned row is then passed to
 * the outbox as an "update" message. Inserts go to the outbox as "insert". Row locks taken with
 * FOR UPDATE are tied to Uow.Transaction and last until it ends.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Printing;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// <c>print_jobs</c> kuyruk/denetim tablosu için repository. Eşzamanlılık (çift basımı
/// önleyen claim) ile yaşam döngüsü geçişleri burada.
/// </summary>
internal sealed class PrintJobRepository : DapperRepositoryBase<PrintJob>, IPrintJobRepository
{
    /// <summary>
    /// Supplies the tenant id that is bound into every statement and written onto inserted rows.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Used only for audit timestamps in InsertAsync and UpdateAsync; claiming and recovery use the
    /// nowUtc value the caller passes in.
    /// </summary>
    private readonly IClock _clock;

    public PrintJobRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// This name is also used as the table key for outbox messages.
    /// </summary>
    protected override string TableName => "print_jobs";

    /// <summary>
    /// Picks up to limit Queued jobs that are due, oldest first. SKIP LOCKED makes concurrent
    /// workers pass over rows that another transaction has already locked, so no job is claimed
    /// twice. Each claimed job is set to Sending, its attempt_count goes up by one, and
    /// sending_started_at_utc is stamped so RecoverStaleSendingAsync can measure it later. For
    /// example, limit 10 with 3 due jobs returns 3 rows.
    /// </summary>
    public async Task<IReadOnlyList<PrintJob>> ClaimQueuedAsync(
        DateTime nowUtc, int limit, CancellationToken ct = default)
    {
        const string sql = """
WITH c AS (
    SELECT id FROM print_jobs
    WHERE tenant_id = @TenantId AND status = 'Queued' AND next_attempt_at_utc <= @Now
      AND is_deleted = false
    ORDER BY created_at_utc
    LIMIT @Limit
    FOR UPDATE SKIP LOCKED
)
UPDATE print_jobs p
SET status = 'Sending', attempt_count = p.attempt_count + 1,
    sending_started_at_utc = @Now, updated_at_utc = @Now
FROM c
WHERE p.id = c.id
RETURNING p.*;
""";
        // AsList materialises the rows so the returned list is the same one passed to the outbox
        // loop.
        var rows = (await Uow.Connection.QueryAsync<PrintJob>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, Now = nowUtc, Limit = limit },
            Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        foreach (var row in rows)
        {
            await EnqueueUpdateAsync(row, ct).ConfigureAwait(false);
        }
        return rows;
    }

    /// <summary>
    /// Moves jobs stuck in Sending to Uncertain, not back to Queued, so they are never re-sent
    /// automatically. Example: now 12:00 and staleAfter 5 minutes give a cutoff of 11:55. A job
    /// started at 11:54 is recovered, while one started at 11:55 or later is not, because the test
    /// is strict less-than.
    /// </summary>
    public async Task<IReadOnlyList<PrintJob>> RecoverStaleSendingAsync(
        DateTime nowUtc, TimeSpan staleAfter, CancellationToken ct = default)
    {
        const string sql = """
UPDATE print_jobs
SET status = 'Uncertain', last_error = 'Servis yeniden başladı; basım sonucu bilinmiyor',
    updated_at_utc = @Now
WHERE tenant_id = @TenantId AND status = 'Sending'
  AND sending_started_at_utc < @Cutoff AND is_deleted = false
RETURNING *;
""";
        var rows = (await Uow.Connection.QueryAsync<PrintJob>(new CommandDefinition(sql, new
        {
            TenantId = _tenant.TenantId,
            Now = nowUtc,
            Cutoff = nowUtc - staleAfter
        }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        foreach (var row in rows)
        {
            await EnqueueUpdateAsync(row, ct).ConfigureAwait(false);
        }
        return rows;
    }

    /// <summary>
    /// Returns the jobs for one source, highest copy number first, without locking.
    /// </summary>
    public async Task<IReadOnlyList<PrintJob>> ListBySourceAsync(Guid sourceId, CancellationToken ct = default)
    {
        const string sql = "SELECT * FROM print_jobs WHERE tenant_id = @TenantId AND source_id = @SourceId AND is_deleted = false ORDER BY copy_number DESC, created_at_utc DESC;";
        return (await Uow.Connection.QueryAsync<PrintJob>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, SourceId = sourceId },
            Uow.Transaction, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// Same query and order as ListBySourceAsync, but it locks the rows until the transaction ends.
    /// Because there is no SKIP LOCKED, it waits for any transaction that already holds those rows,
    /// such as a claim in progress.
    /// </summary>
    public async Task<IReadOnlyList<PrintJob>> ListBySourceForUpdateAsync(
        Guid sourceId, CancellationToken ct = default)
    {
        const string sql = """
SELECT * FROM print_jobs
WHERE tenant_id = @TenantId AND source_id = @SourceId AND is_deleted = false
ORDER BY copy_number DESC, created_at_utc DESC
FOR UPDATE;
""";
        return (await Uow.Connection.QueryAsync<PrintJob>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, SourceId = sourceId },
            Uow.Transaction, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// A null status, fromUtc or toUtc turns that filter off; the CASTs give the null parameters a
    /// type so the query can check them. The date range is half-open: fromUtc is included, toUtc is
    /// excluded. Sorting by id as a second key keeps the page order stable when timestamps are
    /// equal.
    /// </summary>
    public async Task<IReadOnlyList<PrintJob>> ListPageAsync(
        Guid branchId, string? status, DateTime? fromUtc, DateTime? toUtc,
        int offset, int limit, CancellationToken ct = default)
    {
        const string sql = """
SELECT * FROM print_jobs
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
  AND (CAST(@Status AS text) IS NULL OR status = @Status)
  AND (CAST(@FromUtc AS timestamp) IS NULL OR created_at_utc >= @FromUtc)
  AND (CAST(@ToUtc AS timestamp) IS NULL OR created_at_utc < @ToUtc)
ORDER BY created_at_utc DESC, id DESC
OFFSET @Offset LIMIT @Limit;
""";
        // A negative offset becomes 0, and limit is clamped to 1..200, so 0 becomes 1 and 500
        // becomes 200.
        return (await Uow.Connection.QueryAsync<PrintJob>(new CommandDefinition(sql, new
        {
            TenantId = _tenant.TenantId,
            BranchId = branchId,
            Status = status,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Offset = Math.Max(0, offset),
            Limit = Math.Clamp(limit, 1, 200)
        }, Uow.Transaction, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// Counts jobs per status in one branch. A status with no rows is missing from the dictionary
    /// rather than present with a zero count.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> SummaryAsync(
        Guid branchId, CancellationToken ct = default)
    {
        const string sql = """
SELECT status AS Status, COUNT(*)::int AS Count
FROM print_jobs WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
GROUP BY status;
""";
        var rows = await Uow.Connection.QueryAsync<StatusCount>(new CommandDefinition(
            sql, new { TenantId = _tenant.TenantId, BranchId = branchId },
            Uow.Transaction, cancellationToken: ct));
        return rows.ToDictionary(x => x.Status, x => x.Count, StringComparer.Ordinal);
    }

    /// <summary>
    /// Counts only alert statuses created within PrintJobAlerts.Window before nowUtc; a null
    /// branchId covers all branches. A NoPrinter job is not counted if an active printer was later
    /// added to the same branch.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> CountAlertsAsync(
        Guid? branchId, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql = """
SELECT j.status AS Status, COUNT(*)::int AS Count
FROM print_jobs j
WHERE j.tenant_id = @TenantId AND j.is_deleted = false
  AND (CAST(@BranchId AS uuid) IS NULL OR j.branch_id = @BranchId)
  AND j.status = ANY(@Statuses)
  AND j.created_at_utc >= @Since
  AND NOT (j.status = 'NoPrinter' AND EXISTS (
      SELECT 1 FROM printers p
      WHERE p.tenant_id = j.tenant_id AND p.branch_id = j.branch_id
        AND p.is_active = true AND p.is_deleted = false AND p.created_at_utc > j.created_at_utc))
GROUP BY j.status;
""";
        // The status list is passed as an array so it can bind to ANY(@Statuses).
        var rows = await Uow.Connection.QueryAsync<StatusCount>(new CommandDefinition(
                sql, new
                {
                    TenantId = _tenant.TenantId,
                    BranchId = branchId,
                    Statuses = PrintJobAlerts.Statuses.ToArray(),
                    Since = nowUtc - PrintJobAlerts.Window
                }, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // Keys are compared ordinally, so status names must match exactly, including case.
        return rows.ToDictionary(x => x.Status, x => x.Count, StringComparer.Ordinal);
    }

    public async Task<int> ResolveAllAsync(
        Guid branchId, IReadOnlyList<string> statuses, Guid? userId, string resolution,
        DateTime nowUtc, CancellationToken ct = default)
    {
        // Statuses that are not in PrintJobAlerts.Statuses are dropped and duplicates are removed,
        // so only alert jobs can be marked Resolved here. If nothing is left, the method returns 0
        // without touching the database.
        var sts = statuses.Where(s => PrintJobAlerts.Statuses.Contains(s)).Distinct().ToArray();
        if (sts.Length == 0)
        {
            return 0;
        }
        const string sql = """
UPDATE print_jobs
SET status = 'Resolved', resolved_by = @UserId, resolved_at_utc = @Now, resolution = @Resolution,
    updated_at_utc = @Now, updated_by = @UserId
WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false
  AND status = ANY(@Statuses)
RETURNING *;
""";
        // Unlike CountAlertsAsync, this has no time window, so it resolves every matching job in
        // the branch however old it is. The return value is the number of rows changed.
        var rows = (await Uow.Connection.QueryAsync<PrintJob>(new CommandDefinition(sql, new
        {
            TenantId = _tenant.TenantId,
            BranchId = branchId,
            Statuses = sts,
            UserId = userId,
            Now = nowUtc,
            Resolution = resolution
        }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        foreach (var row in rows)
        {
            await EnqueueUpdateAsync(row, ct).ConfigureAwait(false);
        }
        return rows.Count;
    }

    /// <summary>
    /// The outbox message is serialised after FillAuditOnInsert, so it carries the generated id and
    /// timestamps.
    /// </summary>
    public override async Task InsertAsync(PrintJob entity, CancellationToken ct = default)
    {
        FillAuditOnInsert(entity);
        const string sql = """
INSERT INTO print_jobs
  (id, tenant_id, branch_id, kind, source_id, correlation_id, station_code, printer_id, status,
   copy_number, reprint_of, reprint_reason, payload, attempt_count, next_attempt_at_utc,
   sending_started_at_utc, sent_at_utc, last_error, resolved_by, resolved_at_utc, resolution, fallback_from_printer_id,
   created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @Kind, @SourceId, @CorrelationId, @StationCode, @PrinterId, @Status,
   @CopyNumber, @ReprintOf, @ReprintReason, @Payload, @AttemptCount, @NextAttemptAtUtc,
   @SendingStartedAtUtc, @SentAtUtc, @LastError, @ResolvedBy, @ResolvedAtUtc, @Resolution, @FallbackFromPrinterId,
   @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, Parameters(entity), Uow.Transaction, cancellationToken: ct));
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(PrintJob entity, CancellationToken ct = default)
    {
        // The update never changes tenant, branch, kind, source, correlation, station or
        // created-audit columns. The tenant and is_deleted conditions stop it from changing rows
        // of another tenant or deleted rows.
        entity.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
UPDATE print_jobs SET
  status = @Status, printer_id = @PrinterId, fallback_from_printer_id = @FallbackFromPrinterId,
  copy_number = @CopyNumber, reprint_of = @ReprintOf, reprint_reason = @ReprintReason,
  payload = @Payload, attempt_count = @AttemptCount, next_attempt_at_utc = @NextAttemptAtUtc,
  sending_started_at_utc = @SendingStartedAtUtc, sent_at_utc = @SentAtUtc, last_error = @LastError,
  resolved_by = @ResolvedBy, resolved_at_utc = @ResolvedAtUtc, resolution = @Resolution,
  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;
""";
        await Uow.Connection.ExecuteAsync(new CommandDefinition(
            sql, Parameters(entity), Uow.Transaction, cancellationToken: ct));
        await EnqueueUpdateAsync(entity, ct).ConfigureAwait(false);
    }

    private async Task EnqueueUpdateAsync(PrintJob entity, CancellationToken ct)
    {
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private DynamicParameters Parameters(PrintJob entity)
    {
        // Status is overridden with the enum name and Kind is bound as a string, so the columns
        // receive text that matches literals like 'Queued' in the SQL.
        var p = new DynamicParameters(entity);
        p.Add("Status", entity.Status.ToString(), DbType.String);
        p.Add("Kind", entity.Kind, DbType.String);
        return p;
    }

    private void FillAuditOnInsert(PrintJob entity)
    {
        // An empty id gets a new Guid, and the tenant is always overwritten from the context.
        // Unset CreatedAtUtc and NextAttemptAtUtc become now, so a new job can be claimed straight
        // away. UpdatedAtUtc is always set to now.
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default)
        {
            entity.CreatedAtUtc = now;
        }
        if (entity.NextAttemptAtUtc == default)
        {
            entity.NextAttemptAtUtc = now;
        }
        entity.UpdatedAtUtc = now;
    }

    /// <summary>
    /// Dapper fills this record from the Status and Count column aliases in the summary queries.
    /// </summary>
    private sealed record StatusCount(string Status, int Count);
}
