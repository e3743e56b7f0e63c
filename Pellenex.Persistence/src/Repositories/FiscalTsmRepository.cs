/*
 * Stores per-tenant TSM fiscal settings and terminal configuration, and tracks the lease and poll
 * state of TSM-channel fiscal transactions, using Dapper SQL over the unit of work's connection.
 * Every statement runs inside uow.Transaction, so it commits or rolls back with the caller's work.
 * Every statement except the order-number sequence is filtered by the current tenant. Transaction
 * rows move through a lease cycle: LeaseDueAsync or TryLeaseAsync claim rows by setting
 * tsm_lease_until_utc. SetOrderAsync records the remote order, and ReleaseAsync clears the lease
 * and schedules the next poll. MarkProcessedAsync closes a finished row out of the due set.
 */
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Fiscal;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class FiscalTsmRepository : IFiscalTsmRepository
{
    private readonly IUnitOfWork uow;
    private readonly ITenantContext tenant;
    /// <summary>
    /// Supplies the audit timestamps for settings and terminal writes; the transaction methods take
    /// their times from the caller instead.
    /// </summary>
    private readonly IClock clock;

    public FiscalTsmRepository(IUnitOfWork uow, ITenantContext tenant, IClock clock)
    {
        this.uow = uow;
        this.tenant = tenant;
        this.clock = clock;
    }

    /// <summary>
    /// Returns null when the branch has no live row for this tenant; soft-deleted rows are ignored.
    /// </summary>
    public Task<TsmBranchSettingsRow?> GetSettingsAsync(Guid branchId, CancellationToken ct = default) => uow.Connection.QuerySingleOrDefaultAsync<TsmBranchSettingsRow>(new CommandDefinition(
        """
        SELECT branch_id AS BranchId, email AS Email, password_protected AS PasswordProtected
        FROM fiscal_tsm_settings WHERE tenant_id = @TenantId AND branch_id = @BranchId AND is_deleted = false;
        """,
        new { TenantId = tenant.TenantId, BranchId = branchId },
        uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));

    /// <summary>
    /// Inserts a row with a fresh id; if a live row for the same tenant and branch exists, only
    /// email, password and the updated audit fields change. The first id, created fields and
    /// row_version are kept. The conflict target infers a unique index limited to non-deleted rows,
    /// so soft-deleted rows never block a new insert.
    /// </summary>
    public Task UpsertSettingsAsync(Guid branchId, string email, string passwordProtected, Guid? userId, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("Id", Guid.NewGuid());
        p.Add("TenantId", tenant.TenantId);
        p.Add("BranchId", branchId);
        p.Add("Email", email, System.Data.DbType.String);
        p.Add("Password", passwordProtected, System.Data.DbType.String);
        p.Add("Now", clock.UtcNow);
        p.Add("UserId", userId);
        return uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO fiscal_tsm_settings
              (id, tenant_id, branch_id, email, password_protected, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES (@Id, @TenantId, @BranchId, @Email, @Password, @Now, @UserId, @Now, @UserId, 0, false)
            ON CONFLICT (tenant_id, branch_id) WHERE is_deleted = false DO UPDATE SET
              email = EXCLUDED.email,
              password_protected = EXCLUDED.password_protected,
              updated_at_utc = EXCLUDED.updated_at_utc,
              updated_by = EXCLUDED.updated_by;
            """,
            p, uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));
    }

    /// <summary>
    /// Read shape that lets all_devices come back null before it is mapped into TsmTerminalRow.
    /// </summary>
    private sealed class TerminalRecord
    {
        public Guid TerminalId { get; set; }
        public string? Csn { get; set; }
        public bool? AllDevices { get; set; }
        public string? MatchId { get; set; }
        public string? MatchName { get; set; }
        public DateTime? TestedAtUtc { get; set; }
    }

    public async Task<TsmTerminalRow?> GetTerminalAsync(Guid terminalId, CancellationToken ct = default)
    {
        var r = await uow.Connection.QuerySingleOrDefaultAsync<TerminalRecord>(new CommandDefinition(
            """
            SELECT terminal_id AS TerminalId, csn AS Csn, all_devices AS AllDevices, match_id AS MatchId, match_name AS MatchName,
                   tested_at_utc AS TestedAtUtc
            FROM fiscal_tsm_terminals WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND is_deleted = false;
            """,
            new { TenantId = tenant.TenantId, TerminalId = terminalId },
            uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        // A null all_devices becomes false: a stored NULL yields AllDevices = false.
        return r is null ? null : new TsmTerminalRow(r.TerminalId, r.Csn, r.AllDevices ?? false, r.MatchId, r.MatchName, r.TestedAtUtc);
    }

    /// <summary>
    /// Upserts a terminal's csn and all-devices flag while keeping any earlier match only when
    /// nothing relevant changed. tested_at_utc is never touched here.
    /// </summary>
    public Task UpsertTerminalAsync(Guid terminalId, string? csn, bool allDevices, Guid? userId, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("Id", Guid.NewGuid()); p.Add("TenantId", tenant.TenantId); p.Add("TerminalId", terminalId);
        p.Add("Csn", csn, System.Data.DbType.String); p.Add("AllDevices", allDevices);
        p.Add("Now", clock.UtcNow); p.Add("UserId", userId);
        return uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO fiscal_tsm_terminals
              (id, tenant_id, terminal_id, csn, all_devices, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
            VALUES (@Id, @TenantId, @TerminalId, @Csn, @AllDevices, @Now, @UserId, @Now, @UserId, 0, false)
            ON CONFLICT (tenant_id, terminal_id) WHERE is_deleted = false DO UPDATE SET
              match_id = CASE WHEN fiscal_tsm_terminals.csn IS NOT DISTINCT FROM EXCLUDED.csn
                               AND COALESCE(fiscal_tsm_terminals.all_devices, false) = EXCLUDED.all_devices
                              THEN fiscal_tsm_terminals.match_id ELSE NULL END,
              match_name = CASE WHEN fiscal_tsm_terminals.csn IS NOT DISTINCT FROM EXCLUDED.csn
                               AND COALESCE(fiscal_tsm_terminals.all_devices, false) = EXCLUDED.all_devices
                              THEN fiscal_tsm_terminals.match_name ELSE NULL END,
              csn = EXCLUDED.csn,
              all_devices = EXCLUDED.all_devices,
              updated_at_utc = EXCLUDED.updated_at_utc,
              updated_by = EXCLUDED.updated_by;
            """,
            p, uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));
    }

    /// <summary>
    /// Records a match result only if the terminal's stored csn still equals the csn passed in
    /// (null equals null). This means a result obtained for an older csn is not written over a
    /// changed one. Returns false when the terminal is missing, deleted or its csn differs.
    /// </summary>
    public async Task<bool> SetTerminalMatchAsync(Guid terminalId, string? csn, string? matchId, string? matchName, Guid? userId, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("TenantId", tenant.TenantId); p.Add("TerminalId", terminalId);
        p.Add("Csn", csn, System.Data.DbType.String); p.Add("MatchId", matchId, System.Data.DbType.String);
        p.Add("MatchName", matchName, System.Data.DbType.String); p.Add("Now", clock.UtcNow); p.Add("UserId", userId);
        var n = await uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE fiscal_tsm_terminals SET match_id = @MatchId, match_name = @MatchName, tested_at_utc = @Now,
              updated_at_utc = @Now, updated_by = @UserId
            WHERE tenant_id = @TenantId AND terminal_id = @TerminalId AND is_deleted = false AND csn IS NOT DISTINCT FROM @Csn::text;
            """,
            p, uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        return n == 1;
    }

    /// <summary>
    /// Draws the next order number from a database sequence shared across tenants. Sequence values
    /// are not returned on rollback, so numbers can have gaps. Casting to int fails with an error
    /// once the sequence passes the int range.
    /// </summary>
    public Task<int> NextOrderNoAsync(CancellationToken ct = default) => uow.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
        "SELECT nextval('fiscal_tsm_order_no_seq')::int;",
        transaction: uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));

    /// <summary>
    /// Column list aliased to FiscalTransaction property names, shared by both lease queries'
    /// RETURNING clauses. The request, basket and result columns are cast to text so they map as
    /// strings.
    /// </summary>
    private static readonly string TxColumns = @"
id AS Id, tenant_id AS TenantId, terminal_id AS TerminalId, branch_id AS BranchId, cashier_id AS CashierId,
kind AS Kind, status AS Status, basket_id AS BasketId, device_serial_no AS DeviceSerialNo, total_kurus AS TotalKurus,
request::text AS Request, basket::text AS Basket, result::text AS Result, sale_id AS SaleId, error AS Error,
attempts AS Attempts, completed_at_utc AS CompletedAtUtc, target_sale_id AS TargetSaleId, manual_result_by AS ManualResultBy,
channel AS Channel, result_source AS ResultSource, tsm_order_id AS TsmOrderId, tsm_order_no AS TsmOrderNo, tsm_order_name AS TsmOrderName,
tsm_status AS TsmStatus, tsm_attempts AS TsmAttempts, tsm_lease_until_utc AS TsmLeaseUntilUtc, tsm_next_poll_at_utc AS TsmNextPollAtUtc,
tsm_poll_errors AS TsmPollErrors, tsm_processed_at_utc AS TsmProcessedAtUtc,
created_at_utc AS CreatedAtUtc, created_by AS CreatedBy, updated_at_utc AS UpdatedAtUtc, updated_by AS UpdatedBy,
row_version AS RowVersion, is_deleted AS IsDeleted";

    /// <summary>
    /// Claims one TSM row when it has no lease or its lease has expired at nowUtc. With
    /// requirePending it also requires status Pending. Returns the updated row, or null otherwise.
    /// Example: a lease until 10:05 blocks a claim at 10:03 but not at 10:06.
    /// </summary>
    public Task<FiscalTransaction?> TryLeaseAsync(Guid transactionId, DateTime nowUtc, DateTime leaseUntilUtc, bool requirePending, CancellationToken ct = default) => uow.Connection.QuerySingleOrDefaultAsync<FiscalTransaction>(new CommandDefinition(
        $"""
        UPDATE fiscal_transactions SET tsm_lease_until_utc = @LeaseUntil
        WHERE id = @Id AND tenant_id = @TenantId AND channel = 'Tsm' AND is_deleted = false
          AND (tsm_lease_until_utc IS NULL OR tsm_lease_until_utc < @Now)
          AND (@RequirePending = false OR status = 'Pending')
        RETURNING {TxColumns};
        """,
        new { Id = transactionId, tenant.TenantId, Now = nowUtc, LeaseUntil = leaseUntilUtc, RequirePending = requirePending },
        uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));

    /// <summary>
    /// Leases up to limit due TSM rows whose lease has expired and whose next poll time has come.
    /// Due rows are either Pending, or NeedsAttention with a successful TSM result but no sale and
    /// no manual result, or rows with a sale and a CLOSED TSM order not yet processed.
    /// </summary>
    public async Task<IReadOnlyList<FiscalTransaction>> LeaseDueAsync(DateTime nowUtc, DateTime leaseUntilUtc, int limit, CancellationToken ct = default)
    {
        var rows = await uow.Connection.QueryAsync<FiscalTransaction>(new CommandDefinition(
            $"""
            WITH due AS (
              SELECT id AS due_id FROM fiscal_transactions
              WHERE tenant_id = @TenantId AND channel = 'Tsm' AND is_deleted = false
                AND (tsm_lease_until_utc IS NULL OR tsm_lease_until_utc < @Now)
                AND (tsm_next_poll_at_utc IS NULL OR tsm_next_poll_at_utc <= @Now)
                AND (status = 'Pending'
                  OR (status = 'NeedsAttention' AND sale_id IS NULL AND result_source = 'Tsm' AND manual_result_by IS NULL
                      AND result->>'status' = 'Success')
                  OR (sale_id IS NOT NULL AND tsm_order_id IS NOT NULL AND tsm_status = 'CLOSED' AND tsm_processed_at_utc IS NULL))
              ORDER BY tsm_next_poll_at_utc NULLS FIRST, created_at_utc
              LIMIT @Limit
              FOR UPDATE SKIP LOCKED)
            UPDATE fiscal_transactions SET tsm_lease_until_utc = @LeaseUntil
            FROM due WHERE id = due.due_id
            RETURNING {TxColumns};
            """,
            new { TenantId = tenant.TenantId, Now = nowUtc, LeaseUntil = leaseUntilUtc, Limit = limit },
            uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered)).ConfigureAwait(false);
        // With buffered queries Dapper's result is already a list, so AsList returns it without
        // copying.
        return rows.AsList();
    }

    /// <summary>
    /// Sets the remote order only once: the row must still be Pending with no tsm_order_id, so a
    /// repeat call returns false. It also resets poll errors and clears the error text. The lease
    /// is left as it is.
    /// </summary>
    public async Task<bool> SetOrderAsync(Guid transactionId, string orderId, string? status, DateTime nowUtc, DateTime nextPollAtUtc, CancellationToken ct = default) => await uow.Connection.ExecuteAsync(new CommandDefinition(
        """
        UPDATE fiscal_transactions SET tsm_order_id = @OrderId, tsm_status = @Status, tsm_next_poll_at_utc = @Next,
          tsm_poll_errors = 0, error = NULL, updated_at_utc = @Now
        WHERE id = @Id AND tenant_id = @TenantId AND status = 'Pending' AND tsm_order_id IS NULL;
        """,
        new { Id = transactionId, tenant.TenantId, OrderId = orderId, Status = status, Next = nextPollAtUtc, Now = nowUtc },
        uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered)).ConfigureAwait(false) == 1;

    /// <summary>
    /// Counts a submit attempt, treating a null counter as zero; it applies regardless of status or
    /// lease.
    /// </summary>
    public Task MarkSubmitAttemptAsync(Guid transactionId, DateTime nowUtc, CancellationToken ct = default) => uow.Connection.ExecuteAsync(new CommandDefinition(
        "UPDATE fiscal_transactions SET tsm_attempts = COALESCE(tsm_attempts, 0) + 1 WHERE id = @Id AND tenant_id = @TenantId;",
        new { Id = transactionId, tenant.TenantId },
        uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));

    /// <summary>
    /// Clears the lease so the row becomes due again once nextPollAtUtc is reached. pollErrors is
    /// stored as given, so the caller keeps the count.
    /// </summary>
    public Task ReleaseAsync(Guid transactionId, string? tsmStatus, int pollErrors, DateTime nextPollAtUtc, bool setError, string? error, CancellationToken ct = default)
    {
        var p = new DynamicParameters();
        p.Add("Id", transactionId); p.Add("TenantId", tenant.TenantId);
        p.Add("Status", tsmStatus, System.Data.DbType.String); p.Add("Errors", pollErrors);
        p.Add("Next", nextPollAtUtc); p.Add("SetError", setError); p.Add("Error", error, System.Data.DbType.String);
        return uow.Connection.ExecuteAsync(new CommandDefinition(
            """
            UPDATE fiscal_transactions SET tsm_lease_until_utc = NULL,
              tsm_status = COALESCE(@Status::text, tsm_status),
              tsm_poll_errors = @Errors,
              tsm_next_poll_at_utc = @Next,
              error = CASE WHEN @SetError AND status = 'Pending' THEN @Error::text ELSE error END
            WHERE id = @Id AND tenant_id = @TenantId;
            """,
            p, uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));
    }

    /// <summary>
    /// Stamps the processed time and forces CLOSED, which takes the row out of the LeaseDueAsync
    /// condition for closed, unprocessed orders. It also releases the lease and resets poll errors,
    /// whatever the row's status.
    /// </summary>
    public Task MarkProcessedAsync(Guid transactionId, DateTime nowUtc, CancellationToken ct = default) => uow.Connection.ExecuteAsync(new CommandDefinition(
        "UPDATE fiscal_transactions SET tsm_processed_at_utc = @Now, tsm_status = 'CLOSED', tsm_lease_until_utc = NULL, tsm_poll_errors = 0\r\nWHERE id = @Id AND tenant_id = @TenantId;",
        new { Id = transactionId, tenant.TenantId, Now = nowUtc },
        uow.Transaction, cancellationToken: ct, flags: CommandFlags.Buffered));
}
