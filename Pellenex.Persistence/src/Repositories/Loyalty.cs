/*
 * Dapper repositories over PostgreSQL for the loyalty ledger, loyalty programs, customer consents
 * and campaigns. Every class takes its connection and transaction from the injected unit of work,
 * so the caller must have it open before any call. Each class reads the tenant id from the tenant
 * context, filtering every query by it and stamping it on every written row. After each insert or
 * update, OutboxRowEnqueue.EnqueueAsync is called with the same unit of work, the table name, the
 * row id and the operation name.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Loyalty;
using Pellenex.Persistence.Outbox;
using Dapper;
using Npgsql;

namespace Pellenex.Persistence.Repositories;

/// <summary>
/// Stores loyalty points as signed ledger rows. A customer's balance is the sum of points over
/// their live rows; rows whose id appears in sync_aggregate_origins are left out of every
/// balance-style query.
/// </summary>
internal sealed class LoyaltyLedgerRepository : ILoyaltyLedgerRepository
{
    private readonly IUnitOfWork? _uow;
    private readonly IOutboxEnqueuer? _outbox;
    private readonly ITenantContext? _tenant;

    public LoyaltyLedgerRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
    }

    public async Task InsertAsync(LoyaltyLedgerEntry entry, CancellationToken ct = default)
    {
        // The tenant always comes from the context and overwrites whatever the caller set, so an
        // entry cannot be written under another tenant.
        entry.TenantId = _tenant!.TenantId;
        // The id is filled in before the insert so that the database row and the outbox message
        // carry the same id.
        if (entry.Id == Guid.Empty) entry.Id = Guid.NewGuid();
        // An unset DateTime equals default, so a new entry gets an update time equal to its
        // creation time instead of year 1.
        if (entry.UpdatedAtUtc == default) entry.UpdatedAtUtc = entry.CreatedAtUtc;

        // row_version and is_deleted are fixed literals here. There is no RETURNING clause, so
        // entry.RowVersion is not refreshed after the insert.
        const string sql = @"INSERT INTO loyalty_ledger
  (id, tenant_id, branch_id, customer_id, entry_type, points, amount, sale_id, refund_id, campaign_id,
   sale_discount_id, reason, request_id, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @CustomerId, @EntryType, @Points, @Amount, @SaleId, @RefundId, @CampaignId,
   @SaleDiscountId, @Reason, @RequestId, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false);";

        await _uow!.Connection.ExecuteAsync(new CommandDefinition(sql, entry, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // This runs only after the insert has succeeded; if ExecuteAsync throws, nothing is
        // enqueued.
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "loyalty_ledger", entry.Id, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a PostgreSQL transaction-scoped advisory lock on a hash of 'loyalty_customer:' plus
    /// the 32-hex-digit "N" form of the id. The lock is held until the unit of work's transaction
    /// ends. A caller that takes it before reading the balance and inserting an entry serializes
    /// with other callers doing the same for that customer.
    /// </summary>
    public Task LockCustomerAsync(Guid customerId, CancellationToken ct = default) => _uow!.Connection.ExecuteAsync(
        new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('loyalty_customer:' || @Key));",
            new { Key = customerId.ToString("N") }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// COALESCE turns "no rows" into 0. For example, live entries of +100, -30 and a soft-deleted
    /// +50 give 70. The result is then cast to int on the database side.
    /// </summary>
    public Task<int> GetBalanceAsync(Guid customerId, CancellationToken ct = default) =>
        _uow!.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            @"SELECT COALESCE(SUM(points), 0)::int FROM loyalty_ledger
WHERE tenant_id = @TenantId AND customer_id = @CustomerId AND is_deleted = false
  AND NOT EXISTS (SELECT 1 FROM sync_aggregate_origins o
            WHERE o.aggregate_type = 'loyalty_ledger' AND o.aggregate_id = loyalty_ledger.id);",
            new { TenantId = _tenant!.TenantId, CustomerId = customerId }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Unlike the customer queries, this one does not exclude rows listed in
    /// sync_aggregate_origins. Ordering by id after created_at_utc keeps entries with equal
    /// timestamps in a stable order.
    /// </summary>
    public async Task<IReadOnlyList<LoyaltyLedgerEntry>> ListBySaleAsync(Guid saleId, CancellationToken ct = default)
    {
        const string sql = @"SELECT * FROM loyalty_ledger
WHERE tenant_id = @TenantId AND sale_id = @SaleId AND is_deleted = false
ORDER BY created_at_utc, id;";
        var rows = await _uow!.Connection.QueryAsync<LoyaltyLedgerEntry>(new CommandDefinition(
            sql, new { TenantId = _tenant!.TenantId, SaleId = saleId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// A null limit becomes int.MaxValue, which in effect returns every row. Results run newest
    /// first, with row_version breaking ties on equal timestamps.
    /// </summary>
    public async Task<IReadOnlyList<LoyaltyLedgerEntry>> ListByCustomerAsync(Guid customerId, int? limit, CancellationToken ct = default)
    {
        const string sql = @"SELECT * FROM loyalty_ledger
WHERE tenant_id = @TenantId AND customer_id = @CustomerId AND is_deleted = false
  AND NOT EXISTS (SELECT 1 FROM sync_aggregate_origins o
            WHERE o.aggregate_type = 'loyalty_ledger' AND o.aggregate_id = loyalty_ledger.id)
ORDER BY created_at_utc DESC, row_version DESC
LIMIT @Limit;";
        var rows = await _uow!.Connection.QueryAsync<LoyaltyLedgerEntry>(new CommandDefinition(
            sql, new { TenantId = _tenant!.TenantId, CustomerId = customerId, Limit = limit ?? int.MaxValue },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Only customers whose filtered sum is strictly above zero are returned, so customers at
    /// exactly 0 are excluded. The list is sorted by customer id for a deterministic order.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListCustomersWithPositiveBalanceAsync(CancellationToken ct = default)
    {
        const string sql = @"SELECT customer_id FROM loyalty_ledger
WHERE tenant_id = @TenantId AND is_deleted = false AND NOT EXISTS (SELECT 1 FROM sync_aggregate_origins o
            WHERE o.aggregate_type = 'loyalty_ledger' AND o.aggregate_id = loyalty_ledger.id)
GROUP BY customer_id HAVING SUM(points) > 0
ORDER BY customer_id;";
        var rows = await _uow!.Connection.QueryAsync<Guid>(new CommandDefinition(
            sql, new { TenantId = _tenant!.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Uses a half-open range: created_at_utc &gt;= fromUtc and &lt; toUtc, so consecutive ranges
    /// do not double-count a boundary row. The result has one row per entry_type present in the
    /// range, and types with no rows are absent rather than zero. Rows listed in
    /// sync_aggregate_origins are included here. Example: two entries of one type with +10 and -3
    /// points give Points 7 and Count 2.
    /// </summary>
    public async Task<IReadOnlyList<LoyaltyEntryTotal>> SummarizeAsync(DateTime fromUtc, DateTime toUtc, CancellationToken ct = default)
    {
        const string sql = @"SELECT entry_type AS EntryType, COALESCE(SUM(points), 0)::bigint AS Points,
       COALESCE(SUM(amount), 0)::numeric AS Amount, COUNT(*)::int AS Count
FROM loyalty_ledger
WHERE tenant_id = @TenantId AND is_deleted = false AND created_at_utc >= @FromUtc AND created_at_utc < @ToUtc
GROUP BY entry_type;";
        var rows = await _uow!.Connection.QueryAsync<LoyaltyEntryTotal>(new CommandDefinition(sql,
            new { TenantId = _tenant!.TenantId, FromUtc = fromUtc, ToUtc = toUtc },
            _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Uses the same filters as GetBalanceAsync but counts the customers whose sum is below zero;
    /// the result is 0 when there are none.
    /// </summary>
    public Task<int> CountNegativeBalancesAsync(CancellationToken ct = default) =>
        _uow!.Connection.ExecuteScalarAsync<int>(new CommandDefinition(
            @"SELECT COUNT(*)::int FROM (
  SELECT customer_id FROM loyalty_ledger
  WHERE tenant_id = @TenantId AND is_deleted = false AND NOT EXISTS (SELECT 1 FROM sync_aggregate_origins o
            WHERE o.aggregate_type = 'loyalty_ledger' AND o.aggregate_id = loyalty_ledger.id)
  GROUP BY customer_id HAVING SUM(points) < 0) negative;",
            new { TenantId = _tenant!.TenantId }, _uow.Transaction, cancellationToken: ct));
}

/// <summary>
/// Programs are scoped either to one branch or to the whole tenant, the latter with branch_id NULL.
/// </summary>
internal sealed class LoyaltyProgramRepository : ILoyaltyProgramRepository
{
    private readonly IUnitOfWork? _uow;
    private readonly IOutboxEnqueuer? _outbox;
    private readonly ITenantContext? _tenant;

    public LoyaltyProgramRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
    }

    /// <summary>
    /// Looks up the row for this branch or the tenant-wide row. NULLS LAST puts the branch row
    /// first, so it is preferred and the tenant-wide row is only a fallback. Activity is checked
    /// after the choice: if the branch row exists but is inactive, the result is null even when the
    /// tenant-wide row is active.
    /// </summary>
    public async Task<LoyaltyProgram?> GetActiveAsync(Guid branchId, CancellationToken ct = default)
    {
        const string sql = @"SELECT * FROM loyalty_programs
WHERE tenant_id = @TenantId AND is_deleted = false AND (branch_id = @BranchId OR branch_id IS NULL)
ORDER BY branch_id NULLS LAST
LIMIT 1;";
        var program = await _uow!.Connection.QuerySingleOrDefaultAsync<LoyaltyProgram>(new CommandDefinition(
            sql, new { TenantId = _tenant!.TenantId, BranchId = branchId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return program is { IsActive: true } ? program : null;
    }

    /// <summary>
    /// IS NOT DISTINCT FROM lets a null branchId match the tenant-wide row, which a plain '=' would
    /// never match. LIMIT 1 keeps QuerySingleOrDefaultAsync from throwing when several rows match.
    /// </summary>
    public Task<LoyaltyProgram?> GetByScopeAsync(Guid? branchId, CancellationToken ct = default) =>
        _uow!.Connection.QuerySingleOrDefaultAsync<LoyaltyProgram>(new CommandDefinition(
            @"SELECT * FROM loyalty_programs
WHERE tenant_id = @TenantId AND is_deleted = false AND branch_id IS NOT DISTINCT FROM @BranchId
LIMIT 1;",
            new { TenantId = _tenant!.TenantId, BranchId = branchId }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// The id is not defaulted here, so the caller must set program.Id before calling.
    /// </summary>
    public async Task InsertAsync(LoyaltyProgram program, CancellationToken ct = default)
    {
        program.TenantId = _tenant!.TenantId;

        const string sql = @"INSERT INTO loyalty_programs
  (id, tenant_id, branch_id, earn_points_per_try, redeem_try_per_point, min_redeem_points, max_redeem_ratio,
   expire_months, is_active, created_at_utc, created_by, updated_at_utc, updated_by, row_version, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @EarnPointsPerTry, @RedeemTryPerPoint, @MinRedeemPoints, @MaxRedeemRatio,
   @ExpireMonths, @IsActive, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, 0, false)
RETURNING row_version;";

        // RowVersion is taken from the value the database returns, not from the object.
        program.RowVersion = await _uow!.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, program, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "loyalty_programs", program.Id, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// branch_id and the created_* columns are not changed, so an update cannot move a program
    /// between scopes. The WHERE clause does not compare row_version.
    /// </summary>
    public async Task UpdateAsync(LoyaltyProgram program, CancellationToken ct = default)
    {
        program.TenantId = _tenant!.TenantId;

        const string sql = @"UPDATE loyalty_programs SET
  earn_points_per_try = @EarnPointsPerTry, redeem_try_per_point = @RedeemTryPerPoint,
  min_redeem_points = @MinRedeemPoints, max_redeem_ratio = @MaxRedeemRatio, expire_months = @ExpireMonths,
  is_active = @IsActive, updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING row_version;";

        // QuerySingleAsync throws when no row matches, for example a wrong id, another tenant or a
        // deleted row. In that case RowVersion is not overwritten and no outbox message is
        // enqueued.
        program.RowVersion = await _uow!.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, program, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "loyalty_programs", program.Id, "update", ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Consents are append-only: each change inserts a new record, and the current state for a purpose
/// is the most recent record.
/// </summary>
internal sealed class CustomerConsentRepository : ICustomerConsentRepository
{
    private readonly IUnitOfWork? _uow;
    private readonly IOutboxEnqueuer? _outbox;
    private readonly ITenantContext? _tenant;

    public CustomerConsentRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
    }

    /// <summary>
    /// There is no row_version or is_deleted column here, and Id must already be set by the caller.
    /// </summary>
    public async Task InsertAsync(CustomerConsent consent, CancellationToken ct = default)
    {
        consent.TenantId = _tenant!.TenantId;

        const string sql = @"INSERT INTO customer_consents
  (id, tenant_id, customer_id, purpose, granted, text_version, source, recorded_by, recorded_at_utc, request_id)
VALUES
  (@Id, @TenantId, @CustomerId, @Purpose, @Granted, @TextVersion, @Source, @RecordedBy, @RecordedAtUtc, @RequestId);";

        await _uow!.Connection.ExecuteAsync(new CommandDefinition(sql, consent, _uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "customer_consents", consent.Id, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// xmin is PostgreSQL's system column holding the inserting transaction's id. Casting it
    /// through text to bigint makes it sortable, so a later transaction wins when recorded_at_utc
    /// values are equal. Rows inserted in the same transaction share an xmin.
    /// </summary>
    public async Task<IReadOnlyList<CustomerConsent>> ListByCustomerAsync(Guid customerId, CancellationToken ct = default)
    {
        const string sql = @"SELECT * FROM customer_consents
WHERE tenant_id = @TenantId AND customer_id = @CustomerId
ORDER BY recorded_at_utc DESC, xmin::text::bigint DESC;";
        var rows = await _uow!.Connection.QueryAsync<CustomerConsent>(new CommandDefinition(
            sql, new { TenantId = _tenant!.TenantId, CustomerId = customerId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Uses the same ordering as ListByCustomerAsync, limited to one purpose. It returns null when
    /// the customer has never recorded a consent for that purpose.
    /// </summary>
    public Task<CustomerConsent?> GetCurrentAsync(Guid customerId, string purpose, CancellationToken ct = default) =>
        _uow!.Connection.QuerySingleOrDefaultAsync<CustomerConsent>(new CommandDefinition(
            @"SELECT * FROM customer_consents
WHERE tenant_id = @TenantId AND customer_id = @CustomerId AND purpose = @Purpose
ORDER BY recorded_at_utc DESC, xmin::text::bigint DESC
LIMIT 1;",
            new { TenantId = _tenant!.TenantId, CustomerId = customerId, Purpose = purpose },
            _uow.Transaction, cancellationToken: ct));
}

/// <summary>
/// Campaigns are soft-deleted; every read and update skips rows with is_deleted set.
/// </summary>
internal sealed class CampaignRepository : ICampaignRepository
{
    private readonly IUnitOfWork? _uow;
    private readonly IOutboxEnqueuer? _outbox;
    private readonly ITenantContext? _tenant;

    public CampaignRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant)
    {
        _uow = uow;
        _outbox = outbox;
        _tenant = tenant;
    }

    public Task<Campaign?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _uow!.Connection.QuerySingleOrDefaultAsync<Campaign>(new CommandDefinition(
            "SELECT * FROM campaigns WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false;",
            new { Id = id, TenantId = _tenant!.TenantId }, _uow.Transaction, cancellationToken: ct));

    /// <summary>
    /// Sorted by name for display, with no tie-breaker for duplicate names.
    /// </summary>
    public async Task<IReadOnlyList<Campaign>> ListAsync(CancellationToken ct = default)
    {
        const string sql = @"SELECT * FROM campaigns WHERE tenant_id = @TenantId AND is_deleted = false ORDER BY name;";
        var rows = await _uow!.Connection.QueryAsync<Campaign>(new CommandDefinition(
            sql, new { TenantId = _tenant!.TenantId }, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Id must be supplied by the caller; row_version starts from the literal 0 and the stored
    /// value is read back through RETURNING.
    /// </summary>
    public async Task InsertAsync(Campaign campaign, CancellationToken ct = default)
    {
        campaign.TenantId = _tenant!.TenantId;

        const string sql = @"INSERT INTO campaigns
  (id, tenant_id, branch_id, name, kind, value, scope, product_id, category_id, valid_from_utc, valid_to_utc,
   days_of_week, start_minute, end_minute, is_active, created_at_utc, created_by, updated_at_utc, updated_by,
   row_version, is_deleted)
VALUES
  (@Id, @TenantId, @BranchId, @Name, @Kind, @Value, @Scope, @ProductId, @CategoryId, @ValidFromUtc, @ValidToUtc,
   @DaysOfWeek, @StartMinute, @EndMinute, @IsActive, @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy,
   0, false)
RETURNING row_version;";

        campaign.RowVersion = await _uow!.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, campaign, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "campaigns", campaign.Id, "insert", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the program update, branch_id is rewritten here, so a campaign can change scope. A
    /// missing or deleted row makes QuerySingleAsync throw before the outbox call.
    /// </summary>
    public async Task UpdateAsync(Campaign campaign, CancellationToken ct = default)
    {
        campaign.TenantId = _tenant!.TenantId;

        const string sql = @"UPDATE campaigns SET
  branch_id = @BranchId, name = @Name, kind = @Kind, value = @Value, scope = @Scope, product_id = @ProductId,
  category_id = @CategoryId, valid_from_utc = @ValidFromUtc, valid_to_utc = @ValidToUtc,
  days_of_week = @DaysOfWeek, start_minute = @StartMinute, end_minute = @EndMinute, is_active = @IsActive,
  updated_at_utc = @UpdatedAtUtc, updated_by = @UpdatedBy
WHERE id = @Id AND tenant_id = @TenantId AND is_deleted = false
RETURNING row_version;";

        campaign.RowVersion = await _uow!.Connection.QuerySingleAsync<long>(
            new CommandDefinition(sql, campaign, _uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await OutboxRowEnqueue.EnqueueAsync(_uow, _outbox, "campaigns", campaign.Id, "update", ct).ConfigureAwait(false);
    }
}
