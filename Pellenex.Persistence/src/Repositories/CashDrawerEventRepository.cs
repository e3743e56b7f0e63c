/*
 * Persists cash drawer open events as append-only rows through Dapper, on the unit of work's
 * connection and transaction. Inserts stamp the id, tenant and timestamps before the SQL runs, and
 * every update is rejected.
 */
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Cash;
using Dapper;

namespace Pellenex.Persistence.Repositories;

/// <summary>Çekmece açma kaydı — salt-ek repository.</summary>
internal sealed class CashDrawerEventRepository : DapperRepositoryBase<CashDrawerEvent>, ICashDrawerEventRepository
{
    private readonly IClock _clock;

    public CashDrawerEventRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) => _clock = clock;

    protected override string TableName => "cash_drawer_events";

    /// <summary>
    /// A caller-set CreatedAtUtc or OpenedAtUtc is kept, and only default values take the clock
    /// time. For example, a new event with neither set gets the same clock value in both, and in
    /// UpdatedAtUtc.
    /// </summary>
    public override async Task InsertAsync(CashDrawerEvent entity, CancellationToken ct = default)
    {
        if (entity.Id == System.Guid.Empty) entity.Id = System.Guid.NewGuid();
        // Any TenantId the caller set is replaced by the current tenant from context.
        entity.TenantId = Tenant.TenantId;
        var now = _clock.UtcNow;
        if (entity.CreatedAtUtc == default) entity.CreatedAtUtc = now;
        if (entity.OpenedAtUtc == default) entity.OpenedAtUtc = now;
        entity.UpdatedAtUtc = now;

        const string sql = """
            INSERT INTO cash_drawer_events
              (id, tenant_id, branch_id, terminal_id, cash_session_id, user_id, reason, note, opened_at_utc,
               created_at_utc, created_by, updated_at_utc, updated_by, is_deleted)
            VALUES
              (@Id, @TenantId, @BranchId, @TerminalId, @CashSessionId, @UserId, @Reason, @Note, @OpenedAtUtc,
               @CreatedAtUtc, @CreatedBy, @UpdatedAtUtc, @UpdatedBy, @IsDeleted);
            """;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(sql, entity, Uow.Transaction, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Throws for every call, so a stored drawer event can never be changed through this
    /// repository.
    /// </summary>
    public override Task UpdateAsync(CashDrawerEvent entity, CancellationToken ct = default) =>
        throw new NotSupportedException("Çekmece açma kayıtları değiştirilemez.");
}
