/*
 * Reads and writes cash movements for the current tenant with Dapper, on the unit of work's
 * connection and transaction. Listing returns one session's live movements in time order. Insert
 * and update each run their SQL first and then queue an outbox entry that carries the movement
 * serialized to JSON, taken after the audit fields are set. In both writes the Type enum is bound
 * as its name string and not as its numeric value.
 */
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class CashMovementRepository : DapperRepositoryBase<CashMovement>, ICashMovementRepository
{
    /// <summary>
    /// Holds the same tenant context that is handed to the base class. The list query, the update
    /// filter and the insert fill all read it.
    /// </summary>
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public CashMovementRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant)
    {
        _tenant = tenant;
        _clock = clock;
    }

    protected override string TableName => "cash_movements";

    /// <summary>
    /// Only rows that are not soft-deleted and belong to the current tenant are returned, ordered
    /// by occurred_at_utc. A session with no movements yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CashMovement>> ListBySessionAsync(Guid cashSessionId, CancellationToken ct = default)
    {
        const string sql = """
            SELECT * FROM cash_movements
            WHERE cash_session_id = @CashSessionId AND tenant_id = @TenantId AND is_deleted = false
            ORDER BY occurred_at_utc;
            """;
        var rows = await Uow.Connection.QueryAsync<CashMovement>(
            new CommandDefinition(sql, new { CashSessionId = cashSessionId, TenantId = _tenant.TenantId }, Uow.Transaction, cancellationToken: ct)
        ).ConfigureAwait(false);
        return rows.AsList();
    }

    public override async Task InsertAsync(CashMovement entity, CancellationToken ct = default)
    {
        // Runs before the parameters are built, so the INSERT and the outbox payload see the
        // generated id and the filled times.
        FillAuditOnInsert(entity);
        var typeParam = new DynamicParameters(entity);
        // Replaces the template's Type value with the enum name as a string, so the column holds
        // text and not the enum's integer.
        typeParam.Add("Type", entity.Type.ToString(), System.Data.DbType.String);

        const string sql = """
            INSERT INTO cash_movements
              (id, tenant_id, branch_id, cash_session_id, type, amount, currency, occurred_at_utc, reason, category,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @CashSessionId, @Type, @Amount, @Currency, @OccurredAtUtc, @Reason, @Category,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, typeParam, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        // Queued only after the INSERT has run, with the entity as it now stands, audit fields
        // included.
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(CashMovement entity, CancellationToken ct = default)
    {
        // Only UpdatedAtUtc is refreshed here. CreatedAtUtc and the entity's TenantId stay as the
        // caller left them.
        entity.UpdatedAtUtc = _clock.UtcNow;
        var typeParam = new DynamicParameters(entity);
        typeParam.Add("Type", entity.Type.ToString(), System.Data.DbType.String);
        // Kept under a separate name so the WHERE filters on the context tenant and not on
        // entity.TenantId. A soft-deleted row, or a row of another tenant, matches nothing and the
        // call still completes.
        typeParam.Add("CurrentTenantId", _tenant.TenantId);

        const string sql = """
            UPDATE cash_movements SET
              cash_session_id = @CashSessionId,
              type = @Type,
              amount = @Amount,
              currency = @Currency,
              occurred_at_utc = @OccurredAtUtc,
              reason = @Reason,
              category = @Category,
              updated_at_utc = @UpdatedAtUtc,
              updated_by = @UpdatedBy
            WHERE id = @Id AND tenant_id = @CurrentTenantId AND is_deleted = false;
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, typeParam, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets a new id only when it is empty, and always overwrites TenantId and UpdatedAtUtc.
    /// CreatedAtUtc and OccurredAtUtc take the clock time only when they are default.
    /// </summary>
    private void FillAuditOnInsert(CashMovement entity)
    {
        if (entity.Id == Guid.Empty) entity.Id = Guid.NewGuid();
        entity.TenantId = _tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.OccurredAtUtc == default) entity.OccurredAtUtc = now;
        entity.UpdatedAtUtc = now;
    }
}
