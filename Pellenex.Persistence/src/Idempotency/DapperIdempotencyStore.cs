/*
 * Reads and writes idempotency records in the idempotency_requests table, always filtered by the
 * current tenant's id. Every statement runs on the unit of work's connection and transaction, so
 * records are read and written inside the caller's transaction. Callers look up an earlier request
 * by operation and request id. They compare its payload hash and reuse its result id, or record a
 * new entry after the work succeeds.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Dapper;

namespace Pellenex.Persistence.Idempotency;

internal sealed class DapperIdempotencyStore : IIdempotencyStore
{
    /// <summary>
    /// Connection and transaction are read from the unit of work on each call, so each statement
    /// joins whatever transaction it holds at that moment.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Used only to look up an ICurrentUser when RecordAsync receives no actor id.
    /// </summary>
    private readonly IServiceProvider _services;

    public DapperIdempotencyStore(IUnitOfWork uow, ITenantContext tenant, IServiceProvider services)
    {
        _uow = uow;
        _tenant = tenant;
        _services = services;
    }

    public async Task<IdempotencyRecord?> TryGetAsync(string operation, Guid requestId, CancellationToken ct = default)
    {
        var conn = _uow.Connection;
        const string sql = """
            SELECT payload_hash AS PayloadHash, result_id AS ResultId
            FROM idempotency_requests
            WHERE tenant_id = @TenantId AND operation = @Operation AND request_id = @RequestId;
            """;
        // Dapper returns null when no row matches and throws if more than one row matches.
        return await conn.QuerySingleOrDefaultAsync<IdempotencyRecord>(new CommandDefinition(sql,
                new { TenantId = _tenant.TenantId, Operation = operation, RequestId = requestId },
                _uow.Transaction,
                cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task RecordAsync(
        string operation,
        Guid requestId,
        string payloadHash,
        Guid resultId,
        CancellationToken ct = default,
        Guid? actorUserId = null)
    {
        var conn = _uow.Connection;
        const string sql = """
            INSERT INTO idempotency_requests
                (tenant_id, operation, request_id, payload_hash, result_id, actor_user_id)
            VALUES (@TenantId, @Operation, @RequestId, @PayloadHash, @ResultId, @ActorUserId);
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql,
                new
                {
                    TenantId = _tenant.TenantId,
                    Operation = operation,
                    RequestId = requestId,
                    PayloadHash = payloadHash,
                    ResultId = resultId,
                    ActorUserId = actorUserId ?? (_services.GetService(typeof(ICurrentUser)) as ICurrentUser)?.UserId
                },
                _uow.Transaction,
                cancellationToken: ct))
            .ConfigureAwait(false);
    }

    public async Task<CommandRecord?> TryGetByRequestIdAsync(Guid requestId, CancellationToken ct = default)
    {
        var conn = _uow.Connection;
        // Matches on request id alone, across all operations. Ordering by creation time with LIMIT
        // 1 returns the newest row and keeps the single-row read from throwing.
        const string sql = """
            SELECT request_id AS RequestId, operation AS Operation, result_id AS ResultId,
                   actor_user_id AS ActorUserId, created_at_utc AS CompletedAtUtc
            FROM idempotency_requests
            WHERE tenant_id = @TenantId AND request_id = @RequestId
            ORDER BY created_at_utc DESC
            LIMIT 1;
            """;
        return await conn.QuerySingleOrDefaultAsync<CommandRecord>(new CommandDefinition(sql,
                new { TenantId = _tenant.TenantId, RequestId = requestId },
                _uow.Transaction,
                cancellationToken: ct))
            .ConfigureAwait(false);
    }
}
