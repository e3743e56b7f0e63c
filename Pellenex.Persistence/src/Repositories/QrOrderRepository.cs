/*
 * Stores and reads QR table sessions and QR order requests with Dapper, running every statement on
 * the unit of work's connection and transaction and filtering every query and update on the
 * current tenant id. Sessions are found by secret hash, with or without a row lock, then touched,
 * closed one by one, or closed in bulk once expired, idle, or tied to a visit that is no longer
 * open. Order requests are inserted, updated, locked, counted and listed. Each request insert,
 * update and expiry also enqueues an outbox message carrying the row's ids, status and row
 * version.
 */
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// [QR-0B] <see cref="IQrOrderRepository"/> Dapper-UnitOfWork gerçeklemesi.
///
/// NEDEN: TÜM okumalar ve yazmalar UnitOfWork bağlantı/işlem paylaşımıyla çalışır; kabul akışı satır kilidini
/// (<c>FOR UPDATE</c>) ve güncellemeleri aynı transaction içinde yapar.
/// </summary>
internal sealed class QrOrderRepository : IQrOrderRepository
{
    /// <summary>Outbox aggregate etiketi.</summary>
    public const string Aggregate = "qr_order_requests";

    /// <summary>
    /// Shared select list for all session reads; when a column is added, keep it in step with the
    /// INSERT column list in InsertSessionAsync.
    /// </summary>
    private const string SessionColumns =
        "id, tenant_id, branch_id, table_id, visit_id, token_id, secret_hash, created_at_utc, last_seen_at_utc,\r\n" +
        "expires_at_utc, closed_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted";

    // lines::text — jsonb kolonu metin olarak LinesJson özelliğine okunur.
    private const string RequestColumns =
        "r.id, r.tenant_id, r.branch_id, r.session_id, r.table_id, r.visit_id, r.request_id, r.lines::text AS lines_json,\r\n" +
        "r.payload_hash, r.status, r.accept_hold, r.decided_by, r.decided_at_utc, r.reject_reason, r.sale_id, r.created_at_utc, r.created_by,\r\n" +
        "r.updated_at_utc, r.updated_by, r.row_version, r.is_deleted";

    private readonly IUnitOfWork _uow;
    private readonly IOutboxEnqueuer _outbox;
    /// <summary>
    /// Supplies the tenant id that inserts stamp onto rows and that every WHERE clause here
    /// compares against.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Supplies timestamps for inserts and updates and the 24-hour window in ListByBranchAsync; the
    /// session-closing and counting methods take "now" from the caller instead.
    /// </summary>
    private readonly IClock _clock;

    public QrOrderRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
        _clock = clock;
    }

    public async Task InsertSessionAsync(QrTableSession session, CancellationToken ct = default)
    {
        // Defaults are written onto the caller's object, so after the call the caller sees the
        // generated Id and timestamps; a non-empty Id is kept.
        if (session.Id == Guid.Empty) session.Id = Guid.NewGuid();
        // Tenant is always overwritten from the context, whatever value the caller set.
        session.TenantId = _tenant.TenantId;
        if (session.CreatedAtUtc == default) session.CreatedAtUtc = _clock.UtcNow;
        session.UpdatedAtUtc = _clock.UtcNow;
        // RowVersion is set to 0 and not read back here, unlike InsertRequestAsync, which takes
        // the stored value from RETURNING.
        session.RowVersion = 0;

        var sql =
            "INSERT INTO qr_table_sessions\r\n" +
            "  (id, tenant_id, branch_id, table_id, visit_id, token_id, secret_hash, created_at_utc, last_seen_at_utc,\r\n" +
            "   expires_at_utc, closed_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)\r\n" +
            "VALUES\r\n" +
            "  (@Id, @TenantId, @BranchId, @TableId, @VisitId, @TokenId, @SecretHash, @CreatedAtUtc, @LastSeenAtUtc,\r\n" +
            "   @ExpiresAtUtc, @ClosedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @RowVersion, @IsDeleted);";
        // Session writes enqueue no outbox message; only order requests do.
        await _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, session, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    // -------------------------------------------------------------------
    // Canlı oturum
    // -------------------------------------------------------------------

    public Task<QrTableSession?> FindOpenSessionByHashForUpdateAsync(string secretHash, CancellationToken ct = default)
        => FindOpenSessionByHashCoreAsync(secretHash, forUpdate: true, ct);

    /// <summary>
    /// Same query as the locking variant but without FOR UPDATE, for paths that only read the
    /// session.
    /// </summary>
    public Task<QrTableSession?> FindOpenSessionByHashAsync(string secretHash, CancellationToken ct = default)
        => FindOpenSessionByHashCoreAsync(secretHash, forUpdate: false, ct);

    /// <summary>
    /// Unlike the two open-session lookups, this does not filter on closed_at_utc, so a closed
    /// session with a matching hash is still returned; no match yields null.
    /// </summary>
    public Task<QrTableSession?> FindSessionByHashAnyAsync(string secretHash, CancellationToken ct = default)
    {
        const string sql =
            "SELECT " + SessionColumns + " FROM qr_table_sessions\r\n" +
            "WHERE secret_hash = @Hash AND tenant_id = @TenantId AND is_deleted = false\r\n" +
            "LIMIT 1;";
        return _uow.Connection.QuerySingleOrDefaultAsync<QrTableSession>(
            new CommandDefinition(sql, new { Hash = secretHash, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// last_seen_at_utc is the value that CloseStaleSessionsAsync and
    /// CountActiveSessionsByVisitAsync compare with the idle cutoff. There is no closed or deleted
    /// filter, so a closed session is also updated.
    /// </summary>
    public Task TouchSessionAsync(Guid sessionId, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql =
            "UPDATE qr_table_sessions SET last_seen_at_utc = @Now, updated_at_utc = @Now WHERE id = @Id AND tenant_id = @TenantId;";
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { Id = sessionId, Now = nowUtc, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// The closed_at_utc IS NULL guard makes a repeat call a no-op that keeps the first close time.
    /// </summary>
    public Task CloseSessionAsync(Guid sessionId, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql =
            "UPDATE qr_table_sessions SET closed_at_utc = @Now, updated_at_utc = @Now\r\n" +
            "WHERE id = @Id AND tenant_id = @TenantId AND closed_at_utc IS NULL;";
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql, new { Id = sessionId, Now = nowUtc, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Ömrünü tamamlamış oturumları kapatır: TTL dolmuş (<c>expires_at_utc &lt;= now</c>), idle cutoff'u aşmış
    /// (<c>last_seen_at_utc &lt;= idle</c>) ya da artık AÇIK olmayan ziyarete bağlı yetim oturumlar.
    /// </summary>
    public Task<int> CloseStaleSessionsAsync(DateTime nowUtc, DateTime idleCutoffUtc, CancellationToken ct = default)
    {
        // Any one condition closes the session. Example with now 12:00 and cutoff 11:30: a session
        // last seen at 11:20 is closed, while one last seen at 11:45 that expires at 13:00 and has
        // an open visit stays open. A null visit_id never matches v.id, so NOT EXISTS is true and
        // such a session is closed. The result is the number of rows updated.
        const string sql =
            "UPDATE qr_table_sessions s SET closed_at_utc = @Now, updated_at_utc = @Now\r\n" +
            "WHERE s.tenant_id = @TenantId AND s.closed_at_utc IS NULL AND s.is_deleted = false\r\n" +
            "  AND (s.expires_at_utc <= @Now\r\n" +
            "       OR s.last_seen_at_utc <= @IdleCutoff\r\n" +
            "       OR NOT EXISTS (SELECT 1 FROM table_visits v\r\n" +
            "                      WHERE v.id = s.visit_id AND v.status = 'Open' AND v.is_deleted = false));";
        return _uow.Connection.ExecuteAsync(
            new CommandDefinition(sql,
                new { TenantId = _tenant.TenantId, Now = nowUtc, IdleCutoff = idleCutoffUtc },
                _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Ziyarete bağlı, süresi dolmamış ve idle cutoff'u aşmamış AÇIK oturum sayısı:
    /// <c>closed_at_utc IS NULL AND expires_at_utc &gt; now AND last_seen_at_utc &gt; idleCutoff</c>.
    /// </summary>
    public Task<int> CountActiveSessionsByVisitAsync(Guid visitId, DateTime nowUtc, DateTime idleCutoffUtc, CancellationToken ct = default)
    {
        // The strict > comparisons are the complement of CloseStaleSessionsAsync's <= tests. A
        // session last seen exactly at the cutoff is therefore not active here and would be closed
        // there. Visit status is not checked.
        const string sql =
            "SELECT COUNT(*)::int FROM qr_table_sessions\r\n" +
            "WHERE visit_id = @VisitId AND tenant_id = @TenantId AND closed_at_utc IS NULL AND is_deleted = false\r\n" +
            "  AND expires_at_utc > @Now AND last_seen_at_utc > @IdleCutoff;";
        return _uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql,
                new { VisitId = visitId, TenantId = _tenant.TenantId, Now = nowUtc, IdleCutoff = idleCutoffUtc },
                _uow.Transaction, cancellationToken: ct));
    }

    // -------------------------------------------------------------------
    // İstek/idempotans
    // -------------------------------------------------------------------

    public async Task InsertRequestAsync(QrOrderRequest request, CancellationToken ct = default)
    {
        // Same defaulting as for sessions: the Id is generated only when empty, the tenant is
        // always taken from the context, and the creation time is kept if already set.
        if (request.Id == Guid.Empty) request.Id = Guid.NewGuid();
        request.TenantId = _tenant.TenantId;
        if (request.CreatedAtUtc == default) request.CreatedAtUtc = _clock.UtcNow;
        request.UpdatedAtUtc = _clock.UtcNow;
        request.RowVersion = 0;

        // LinesJson is bound as text and cast to jsonb. Reads in RequestColumns reverse this with
        // lines::text.
        var sql =
            "INSERT INTO qr_order_requests\r\n" +
            "  (id, tenant_id, branch_id, session_id, table_id, visit_id, request_id, lines, payload_hash, status, accept_hold,\r\n" +
            "   decided_by, decided_at_utc, reject_reason, sale_id, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)\r\n" +
            "VALUES\r\n" +
            "  (@Id, @TenantId, @BranchId, @SessionId, @TableId, @VisitId, @RequestId, @LinesJson::jsonb, @PayloadHash, @Status,\r\n" +
            "   @AcceptHold, @DecidedBy, @DecidedAtUtc, @RejectReason, @SaleId, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy,\r\n" +
            "   @RowVersion, @IsDeleted)\r\n" +
            "RETURNING row_version;";
        // RETURNING reads back the stored row_version, so the outbox message carries the persisted
        // value rather than the 0 assigned above.
        request.RowVersion = await _uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, request, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        // Enqueued only after the insert returns; if the INSERT throws, no message is queued.
        await EnqueueAsync(request, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the decision columns change. Lines, payload hash, session and request ids stay as
    /// inserted.
    /// </summary>
    public async Task UpdateRequestAsync(QrOrderRequest request, CancellationToken ct = default)
    {
        request.TenantId = _tenant.TenantId;
        request.UpdatedAtUtc = _clock.UtcNow;

        // The WHERE clause does not compare row_version; the new version is only read back.
        const string sql =
            "UPDATE qr_order_requests SET\r\n" +
            "  status = @Status,\r\n" +
            "  accept_hold = @AcceptHold,\r\n" +
            "  decided_by = @DecidedBy,\r\n" +
            "  decided_at_utc = @DecidedAtUtc,\r\n" +
            "  reject_reason = @RejectReason,\r\n" +
            "  sale_id = @SaleId,\r\n" +
            "  updated_at_utc = @UpdatedAtUtc,\r\n" +
            "  updated_by = @UpdatedBy\r\n" +
            "WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false\r\n" +
            "RETURNING row_version;";
        // QuerySingleAsync throws when no row matches (wrong id, another tenant, or soft-deleted),
        // so a missing row surfaces as an exception instead of a silent no-op.
        request.RowVersion = await _uow.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, request, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

        await EnqueueAsync(request, "update", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Idempotency lookup by the client's request id within one session. It has no is_deleted
    /// filter, so soft-deleted rows still match. QuerySingleOrDefault throws if more than one row
    /// matches.
    /// </summary>
    public Task<QrOrderRequest?> FindBySessionRequestIdAsync(Guid sessionId, Guid requestId, CancellationToken ct = default)
    {
        const string sql =
            "SELECT " + RequestColumns + " FROM qr_order_requests r WHERE r.session_id = @SessionId AND r.request_id = @RequestId AND r.tenant_id = @TenantId;";
        return _uow.Connection.QuerySingleOrDefaultAsync<QrOrderRequest>(
            new CommandDefinition(sql, new { SessionId = sessionId, RequestId = requestId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    public Task<QrOrderRequest?> GetRequestAsync(Guid id, CancellationToken ct = default)
    {
        const string sql =
            "SELECT " + RequestColumns + " FROM qr_order_requests r WHERE r.id = @Id AND r.tenant_id = @TenantId AND r.is_deleted = false;";
        return _uow.Connection.QuerySingleOrDefaultAsync<QrOrderRequest>(
            new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Same query as GetRequestAsync plus FOR UPDATE. The row lock lasts as long as the unit of
    /// work's transaction.
    /// </summary>
    public Task<QrOrderRequest?> LockRequestAsync(Guid id, CancellationToken ct = default)
    {
        const string sql =
            "SELECT " + RequestColumns + " FROM qr_order_requests r WHERE r.id = @Id AND r.tenant_id = @TenantId AND r.is_deleted = false FOR UPDATE;";
        return _uow.Connection.QuerySingleOrDefaultAsync<QrOrderRequest>(
            new CommandDefinition(sql, new { Id = id, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Counts only rows still in 'Pending' for the session; accepted, rejected and expired requests
    /// are excluded.
    /// </summary>
    public Task<int> CountPendingBySessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        const string sql =
            "SELECT COUNT(*)::int FROM qr_order_requests WHERE session_id = @Id AND tenant_id = @TenantId AND status = 'Pending' AND is_deleted = false;";
        return _uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { Id = sessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Same pending count as above, taken across every session of one visit.
    /// </summary>
    public Task<int> CountPendingByVisitAsync(Guid visitId, CancellationToken ct = default)
    {
        const string sql =
            "SELECT COUNT(*)::int FROM qr_order_requests WHERE visit_id = @Id AND tenant_id = @TenantId AND status = 'Pending' AND is_deleted = false;";
        return _uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { Id = visitId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Counts every request created strictly after sinceUtc, whatever its status or deleted flag.
    /// </summary>
    public Task<int> CountBySessionSinceAsync(Guid sessionId, DateTime sinceUtc, CancellationToken ct = default)
    {
        const string sql =
            "SELECT COUNT(*)::int FROM qr_order_requests WHERE session_id = @Id AND tenant_id = @TenantId AND created_at_utc > @Since;";
        return _uow.Connection.ExecuteScalarAsync<int>(
            new CommandDefinition(sql, new { Id = sessionId, TenantId = _tenant.TenantId, Since = sinceUtc }, _uow.Transaction, cancellationToken: ct));
    }

    /// <summary>
    /// Returns the newest 50 first. r.id breaks ties between equal timestamps so the order is
    /// stable.
    /// </summary>
    public async Task<IReadOnlyList<QrOrderRequest>> ListBySessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        const string sql =
            "SELECT " + RequestColumns + " FROM qr_order_requests r\r\n" +
            "WHERE r.session_id = @Id AND r.tenant_id = @TenantId AND r.is_deleted = false\r\n" +
            "ORDER BY r.created_at_utc DESC, r.id\r\n" +
            "LIMIT 50;";
        var rows = await _uow.Connection.QueryAsync<QrOrderRequest>(
            new CommandDefinition(sql, new { Id = sessionId, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        return rows.AsList();
    }

    public async Task<IReadOnlyList<QrOrderRequestRow>> ListByBranchAsync(Guid branchId, string? status, CancellationToken ct = default)
    {
        // null → açık kuyruk (Pending + henüz satışa dönüşmemiş Accepted); dolu → son 24 saatle sınırlı durum filtresi.
        var filter = status is null
            ? "(r.status = 'Pending' OR (r.status = 'Accepted' AND r.sale_id IS NULL))"
            : "r.status = @Status AND r.created_at_utc > @Since";
        // The LEFT JOIN keeps requests whose table row is missing, with table_code and table_name
        // null. Rows come oldest first, at most 200.
        var sql =
            "SELECT r.id, r.branch_id, r.table_id, t.code AS table_code, t.name AS table_name, r.visit_id,\r\n" +
            "       r.lines::text AS lines_json, r.status, r.accept_hold, r.decided_by, r.decided_at_utc, r.reject_reason,\r\n" +
            "       r.sale_id, r.created_at_utc\r\n" +
            "FROM qr_order_requests r\r\n" +
            "LEFT JOIN tables t ON t.id = r.table_id\r\n" +
            "WHERE r.tenant_id = @TenantId AND r.branch_id = @BranchId AND r.is_deleted = false AND " + filter + "\r\n" +
            "ORDER BY r.created_at_utc, r.id\r\n" +
            "LIMIT 200;";
        // Since is always bound but only used by the status filter. Example: status "Rejected" at
        // 10:00 returns rejected requests created after 10:00 the previous day.
        var rows = await _uow.Connection.QueryAsync<QrOrderRequestRow>(
            new CommandDefinition(sql, new { TenantId = _tenant.TenantId, BranchId = branchId, Status = status, Since = _clock.UtcNow.AddDays(-1) }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// A request expires when created_at_utc &lt;= cutoffUtc. Example: with a cutoff of 11:50, a
    /// pending request created at 11:45 expires and one created at 11:55 waits. The RETURNING list
    /// holds every field EnqueueAsync reads, so the outbox payload is built without a second query.
    /// </summary>
    public async Task<int> ExpirePendingAsync(DateTime cutoffUtc, DateTime nowUtc, CancellationToken ct = default)
    {
        const string sql =
            "UPDATE qr_order_requests r SET status = 'Expired', decided_at_utc = @Now, updated_at_utc = @Now\r\n" +
            "WHERE r.id IN (\r\n" +
            "    -- SKIP LOCKED: kabul/ret işleminin tuttuğu satırlar beklenmez (F17: ziyaret kilidi tutan misafir\r\n" +
            "    -- gönderimi ile satır kilidi tutan personel onayı arasında kilit çevrimi olmasın); sonraki turda dolar.\r\n" +
            "    SELECT q.id FROM qr_order_requests q\r\n" +
            "    WHERE q.tenant_id = @TenantId AND q.status = 'Pending' AND q.is_deleted = false AND q.created_at_utc <= @Cutoff\r\n" +
            "    FOR UPDATE SKIP LOCKED)\r\n" +
            "RETURNING r.id, r.branch_id, r.session_id, r.table_id, r.visit_id, r.status, r.sale_id, r.row_version;";
        var expired = await _uow.Connection.QueryAsync<QrOrderRequest>(
            new CommandDefinition(sql, new { TenantId = _tenant.TenantId, Cutoff = cutoffUtc, Now = nowUtc }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        var list = expired.AsList();
        // One outbox "update" message is queued for each row expired in this call.
        foreach (var r in list)
            await EnqueueAsync(r, "update", ct).ConfigureAwait(false);
        // Counts only rows expired this round; locked rows skipped by SKIP LOCKED are neither
        // counted nor enqueued.
        return list.Count;
    }

    /// <summary>
    /// Shared body of the two open-session lookups. The lock clause follows LIMIT 1, which
    /// PostgreSQL accepts, so at most the single returned row is locked.
    /// </summary>
    private async Task<QrTableSession?> FindOpenSessionByHashCoreAsync(string secretHash, bool forUpdate, CancellationToken ct)
    {
        var sql =
            "SELECT " + SessionColumns + " FROM qr_table_sessions\r\n" +
            "WHERE secret_hash = @Hash AND tenant_id = @TenantId AND closed_at_utc IS NULL AND is_deleted = false\r\n" +
            "LIMIT 1" + (forUpdate ? " FOR UPDATE" : "") + ";";
        return await _uow.Connection.QuerySingleOrDefaultAsync<QrTableSession>(
            new CommandDefinition(sql, new { Hash = secretHash, TenantId = _tenant.TenantId }, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The payload holds ids, status, sale id and row version only; lines and reject reason are not
    /// sent. Messages are keyed by the Aggregate label and the request id.
    /// </summary>
    private Task EnqueueAsync(QrOrderRequest request, string operation, CancellationToken ct)
        => _outbox.EnqueueAsync(Aggregate, request.Id, operation,
            OutboxJson.Serialize(new
            {
                id = request.Id,
                branchId = request.BranchId,
                tableId = request.TableId,
                visitId = request.VisitId,
                status = request.Status,
                saleId = request.SaleId,
                rowVersion = request.RowVersion
            }), ct);
}
