/*
 * Supports splitting a cash session into segments. It lists a session's payments whose sales carry
 * a fiscal Z number, inserts and updates segment rows in cash_sessions, and reassigns the records
 * of a time window from one session to another. All SQL runs on the shared unit of work's
 * connection and transaction and is filtered by the current tenant. Segment writes and moved rows
 * in the synced tables are reported to the outbox through OutboxRowEnqueue, and only after their
 * SQL has run.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Pellenex.Persistence.Outbox;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Bölünmüş-Z için ham Dapper — vardiya parçalarını ekleme/güncelleme, Z'li ödemeleri listeleme
/// ve kayıtları parçalar arasında taşıma işlemlerini sağlar.
/// <para>
/// Bu dosyadaki TÜM tarih yazımlarından önce <see cref="Raw"/> ile <c>DateTimeKind.Unspecified</c>
/// yapılır; değerler saat dilimi dönüşümü olmadan olduğu gibi yazılır.
/// </para>
/// </summary>
internal sealed class CashSessionSplitRepository : ICashSessionSplitRepository
{
    private readonly IUnitOfWork _uow;
    private readonly IOutboxEnqueuer _outbox;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    /// <summary>
    /// Each entry names a table that has cash_session_id, the SQL expression that gives a row's
    /// time for the window test, and whether moved rows get outbox entries. For sales the time is
    /// closed_at_utc, or opened_at_utc when closed_at_utc is null. Table and expression are
    /// interpolated into SQL text, so they must stay fixed literals.
    /// </summary>
    private static readonly (string Table, string Col, bool Synced)[] Moves =
    {
        ("payments", "received_at_utc", true),
        ("refunds", "issued_at_utc", true),
        ("sales", "COALESCE(closed_at_utc, opened_at_utc)", true),
        ("cash_movements", "occurred_at_utc", true),
        ("sale_tips", "received_at_utc", true),
        ("gift_card_ledger", "created_at_utc", false),
        ("customer_payments", "paid_at_utc", true),
        ("cash_drawer_events", "opened_at_utc", false)
    };

    public CashSessionSplitRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
    {
        _uow = uow; _outbox = outbox; _tenant = tenant; _clock = clock;
    }

    /// <summary>
    /// Changes only the Kind and not the clock value: 10:00 marked Utc stays 10:00, now
    /// Unspecified.
    /// </summary>
    private static DateTime Raw(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Unspecified);

    /// <summary>
    /// Returns the time and Z number of the session's live payments on live sales whose fiscal_z_no
    /// is not blank. A payment's own cash_session_id wins, and the sale's is used only when the
    /// payment's is null. The sort on time and then id keeps the order stable for equal timestamps.
    /// </summary>
    public async Task<IReadOnlyList<SplitZPayment>> ListZPaymentsAsync(Guid sessionId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT p.received_at_utc AS ReceivedAtUtc, s.fiscal_z_no AS ZNo
            FROM payments p
            JOIN sales s ON s.id = p.sale_id AND s.tenant_id = @TenantId
            WHERE p.tenant_id = @TenantId AND p.is_deleted = false AND s.is_deleted = false
              AND s.fiscal_z_no IS NOT NULL AND btrim(s.fiscal_z_no) <> ''
              AND COALESCE(p.cash_session_id, s.cash_session_id) = @SessionId
            ORDER BY p.received_at_utc, p.id;
            """;
        var rows = await _uow.Connection.QueryAsync<SplitZPayment>(new CommandDefinition(
            sql, new { SessionId = sessionId, _tenant.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Generates an id when it is empty and always sets the tenant and UpdatedAtUtc. CreatedAtUtc
    /// is kept when already set, and is_deleted is written as literal false.
    /// </summary>
    public async Task InsertSegmentAsync(CashSession s, CancellationToken ct = default)
    {
        if (s.Id == Guid.Empty) s.Id = Guid.NewGuid();
        s.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (s.CreatedAtUtc == default) s.CreatedAtUtc = now;
        s.UpdatedAtUtc = now;

        const string sql = """
            INSERT INTO cash_sessions
              (id, tenant_id, branch_id, cashier_id, terminal_id, opened_at_utc, closed_at_utc, currency,
               opening_cash, closing_cash_counted, expected_cash, variance, note, auto_closed, counted_later_at_utc, count_assumed,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @CashierId, @TerminalId, @OpenedAtUtc, @ClosedAtUtc, @Currency,
               @OpeningCash, @ClosingCashCounted, @ExpectedCash, @Variance, @Note, @AutoClosed, @CountedLaterAtUtc, @CountAssumed,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, false);
            """;
        await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, Params(s), _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "cash_sessions", s.Id, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes only the closing and count fields. Branch, cashier, terminal, opened_at_utc and
    /// currency keep their stored values.
    /// </summary>
    public async Task UpdateSegmentAsync(CashSession s, CancellationToken ct = default)
    {
        s.UpdatedAtUtc = _clock.UtcNow;
        const string sql = """
            UPDATE cash_sessions SET
              closed_at_utc = @ClosedAtUtc,
              opening_cash = @OpeningCash,
              closing_cash_counted = @ClosingCashCounted,
              expected_cash = @ExpectedCash,
              variance = @Variance,
              note = @Note,
              auto_closed = @AutoClosed,
              counted_later_at_utc = @CountedLaterAtUtc,
              count_assumed = @CountAssumed,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        var affected = await _uow.Connection.ExecuteAsync(new CommandDefinition(sql, Params(s), _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Throws when no row matched the id and tenant, before any outbox entry is queued for it.
        if (affected == 0) throw new InvalidOperationException($"Vardiya parçası güncellenemedi: {s.Id}");
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "cash_sessions", s.Id, "update", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the shared parameter object for insert and update. Every date goes through Raw,
    /// nullable ones stay null, and TenantId comes from context and not from the entity.
    /// </summary>
    private object Params(CashSession s) => new
    {
        s.Id,
        _tenant.TenantId,
        s.BranchId,
        s.CashierId,
        s.TerminalId,
        OpenedAtUtc = Raw(s.OpenedAtUtc),
        ClosedAtUtc = s.ClosedAtUtc is { } c ? (DateTime?)Raw(c) : null,
        s.Currency,
        s.OpeningCash,
        s.ClosingCashCounted,
        s.ExpectedCash,
        s.Variance,
        s.Note,
        s.AutoClosed,
        s.CountAssumed,
        CountedLaterAtUtc = s.CountedLaterAtUtc is { } l ? (DateTime?)Raw(l) : null,
        CreatedAtUtc = Raw(s.CreatedAtUtc),
        CreatedBy = s.CreatedBy,
        UpdatedAtUtc = Raw(s.UpdatedAtUtc),
        UpdatedBy = s.UpdatedBy
    };

    /// <summary>
    /// Walks Moves in order and, in each table, reassigns the rows of fromSessionId whose time lies
    /// in [fromUtc, toUtc) to toSessionId, stamping updated_at_utc with nowUtc. A null toUtc leaves
    /// the window open-ended. For example, with a window from 12:00 to 18:00, a payment at 12:00
    /// moves and one at 18:00 stays.
    /// </summary>
    public async Task MoveRecordsAsync(Guid fromSessionId, Guid toSessionId, DateTime fromUtc, DateTime? toUtc, DateTime nowUtc, CancellationToken ct = default)
    {
        foreach (var (table, col, synced) in Moves)
        {
            var sql = $"""
                UPDATE {table} SET cash_session_id = @To, updated_at_utc = @Now
                WHERE cash_session_id = @From AND tenant_id = @TenantId
                  AND {col} >= @FromUtc AND (@ToUtc::timestamp IS NULL OR {col} < @ToUtc::timestamp)
                RETURNING id;
                """;
            var ids = await _uow.Connection.QueryAsync<Guid>(new CommandDefinition(sql, new
            {
                From = fromSessionId,
                To = toSessionId,
                Now = Raw(nowUtc),
                _tenant.TenantId,
                FromUtc = Raw(fromUtc),
                ToUtc = toUtc is { } t ? (DateTime?)Raw(t) : null
            }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);

            var moved = ids.AsList();
            // Only synced tables with at least one moved row get outbox entries. gift_card_ledger
            // and cash_drawer_events rows are moved without them.
            if (synced && moved.Count > 0)
                await OutboxRowEnqueue.EnqueueManyAsync(_uow, _outbox, table, moved, "update", ct).ConfigureAwait(false);
        }
    }
}
