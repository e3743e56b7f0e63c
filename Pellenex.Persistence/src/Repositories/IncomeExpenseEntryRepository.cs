/*
 * Reads, inserts and updates income and expense entries for the current tenant with hand-written
 * SQL run through Dapper on the unit of work's connection and transaction. Listing filters by
 * optional date range, kind and type, and returns each row together with whole-result income and
 * expense totals. Inserts fill in audit fields first, and updates refresh the update timestamp.
 * Both write the row and then enqueue an outbox message under the table name, carrying the
 * serialized entity.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Finance;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class IncomeExpenseEntryRepository :
    DapperRepositoryBase<IncomeExpenseEntry>, IIncomeExpenseEntryRepository
{
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public IncomeExpenseEntryRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Also used as the table key in every outbox message this class enqueues.
    /// </summary>
    protected override string TableName => "income_expense_entries";

    public async Task<IReadOnlyList<IncomeExpenseEntryListRow>> ListAsync(
        DateOnly? from, DateOnly? to, IncomeExpenseKind? kind, Guid? typeId,
        CancellationToken ct = default)
    {
        // Each optional filter is skipped when its parameter is null. The window sums run over
        // every row left after the WHERE clause, so all rows carry the same totals. For example,
        // incomes of 100 and 50 and an expense of 30 give TotalIncome 150 and TotalExpense 30 on
        // each row. COALESCE turns the sum for a kind with no matching rows into 0.
        const string sql = """
            SELECT e.id AS Id, e.branch_id AS BranchId, e.type_id AS TypeId,
                   t.name AS TypeName, e.kind AS Kind, e.amount AS Amount,
                   e.entry_date AS EntryDate, e.note AS Note,
                   COALESCE(SUM(e.amount) FILTER (WHERE e.kind = 'Income') OVER (), 0) AS TotalIncome,
                   COALESCE(SUM(e.amount) FILTER (WHERE e.kind = 'Expense') OVER (), 0) AS TotalExpense
            FROM income_expense_entries e
            INNER JOIN income_expense_types t ON t.id = e.type_id
            WHERE e.tenant_id = @TenantId AND e.is_deleted = false
              AND (@From IS NULL OR e.entry_date >= @From)
              AND (@To IS NULL OR e.entry_date <= @To)
              AND (@Kind IS NULL OR e.kind = @Kind)
              AND (@TypeId IS NULL OR e.type_id = @TypeId)
            ORDER BY e.entry_date DESC, e.created_at_utc DESC;
            """;
        // Explicit DbTypes let a null filter value still be sent with a known type.
        var day = new DynamicParameters();
        day.Add("TenantId", _tenant.TenantId);
        day.Add("From", from, DbType.Date);
        day.Add("To", to, DbType.Date);
        // The kind is sent as its enum name, matching the 'Income' and 'Expense' literals in the
        // query.
        day.Add("Kind", kind?.ToString(), DbType.String);
        day.Add("TypeId", typeId, DbType.Guid);
        var rows = await Uow.Connection.QueryAsync<IncomeExpenseEntryListRow>(
            new CommandDefinition(sql, day, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }

    /// <summary>
    /// Audit fields are filled before the parameters are built, so the new Id and timestamps are
    /// the values inserted and sent to the outbox.
    /// </summary>
    public override async Task InsertAsync(IncomeExpenseEntry entity, CancellationToken ct = default)
    {
        FillAudit(entity);
        var day = new DynamicParameters(entity);
        // Replaces the entity's Kind value with its name, so the column stores text rather than
        // the enum's number.
        day.Add("Kind", entity.Kind.ToString(), DbType.String);
        const string sql = """
            INSERT INTO income_expense_entries
             (id, tenant_id, branch_id, type_id, kind, amount, entry_date, note,
              created_at_utc, created_by, updated_at_utc, updated_by, is_deleted, row_version)
            VALUES
             (@Id, @TenantId, @BranchId, @TypeId, @Kind, @Amount, @EntryDate, @Note,
              @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted, @RowVersion);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, day, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        // Runs only after the insert statement returns, so a failing insert throws before any
        // message is queued.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(IncomeExpenseEntry entity, CancellationToken ct = default)
    {
        // Always overwritten, unlike on insert. Creation fields and row_version are left out of
        // the SET list.
        entity.UpdatedAtUtc = _clock.UtcNow;
        var day = new DynamicParameters(entity);
        day.Add("Kind", entity.Kind.ToString(), DbType.String);
        const string sql = """
            UPDATE income_expense_entries SET
             branch_id = @BranchId, type_id = @TypeId, kind = @Kind, amount = @Amount,
             entry_date = @EntryDate, note = @Note, updated_at_utc = @UpdatedAtUtc,
             updated_by = @UpdatedBy, is_deleted = @IsDeleted
            WHERE id = @Id AND tenant_id = @TenantId;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, day, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps any Id or timestamps the caller already set. The tenant is always taken from the
    /// current context.
    /// </summary>
    private void FillAudit(IncomeExpenseEntry entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.UpdatedAtUtc == default) entity.UpdatedAtUtc = now;
    }
}
