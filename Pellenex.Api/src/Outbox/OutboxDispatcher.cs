/*
 * Publishes one batch of pending outbox rows as realtime envelopes, then stamps those rows as
 * dispatched. Each call uses two separate scopes and units of work. The first opens a
 * read-committed transaction only to select rows, oldest first, up to BatchSize, and rolls it back
 * right after reading. The rows are turned into envelopes, passed through the redactor and
 * published. The second transaction stamps the published ids and commits. Repeated calls drain the
 * table. For example, with BatchSize 100 and 250 pending rows, calls return 100, 100, 50 and then
 * 0.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Realtime.Contracts;
using Dapper;
using Microsoft.Extensions.Options;

namespace Pellenex.Api.Outbox;

/// <summary>
/// <c>outbox_messages</c> tablosundan henüz realtime broadcast edilmemiş satırları okur,
/// <see cref="RealtimeEnvelope"/> listesi olarak <see cref="IRealtimeBroadcaster"/> üzerinden yayınlar;
/// başarılı olunca <c>realtime_dispatched_at_utc</c> set edilir.
/// </summary>
/// <remarks>
/// SQL'ini inline tutuyoruz (Dapper); okuma ve işaretleme <see cref="IUnitOfWork"/> üzerinden
/// ayrı transaction'larda yapılır.
/// </remarks>
public sealed class OutboxDispatcher
{
    /// <summary>
    /// Each phase creates its own scope from this factory, so the read and the mark use different
    /// IUnitOfWork instances.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly IRealtimeBroadcaster _broadcaster;
    private readonly OutboxProcessorOptions _options;
    private readonly ILogger<OutboxDispatcher> _logger;

    public OutboxDispatcher(
        IServiceScopeFactory scopes,
        IRealtimeBroadcaster broadcaster,
        IOptions<OutboxProcessorOptions> options,
        ILogger<OutboxDispatcher> logger)
    {
        _scopes = scopes;
        _broadcaster = broadcaster;
        // The options value is captured once here, so BatchSize is fixed for this instance's
        // lifetime.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// The column aliases match OutboxRow's constructor parameters so Dapper can map each row. Only
    /// rows without a dispatch stamp are selected.
    /// </summary>
    private const string SelectSql = """
        SELECT id            AS MessageId,
               aggregate_type AS AggregateType,
               aggregate_id   AS AggregateId,
               operation,
               payload_json   AS PayloadJson,
               occurred_at_utc AS OccurredAtUtc,
               tenant_id       AS TenantId
        FROM outbox_messages
        WHERE realtime_dispatched_at_utc IS NULL
        ORDER BY occurred_at_utc
        LIMIT @BatchSize;
        """;

    /// <summary>
    /// Every id in the batch gets the same timestamp in a single statement, using an array
    /// parameter.
    /// </summary>
    private const string MarkDispatchedSql = """
        UPDATE outbox_messages
        SET realtime_dispatched_at_utc = @Now
        WHERE id = ANY(@Ids);
        """;

    /// <summary>Tek bir servis çağrısı: okur → broadcast eder → işaretler. Cevap: işlenen envelope sayısı.</summary>
    public async Task<int> DispatchPendingAsync(CancellationToken ct)
    {
        // Because of await using, this scope is disposed when the method returns, not when the
        // read ends.
        await using var scope = _scopes.CreateAsyncScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();

        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);

        List<OutboxRow> rows;
        try
        {
            var items = await uow.Connection.QueryAsync<OutboxRow>(
                    new CommandDefinition(
                        SelectSql,
                        new { BatchSize = _options.BatchSize },
                        transaction: uow.Transaction,
                        cancellationToken: ct))
                .ConfigureAwait(false);
            rows = items.AsList();
        }
        finally
        {
            // Okuma transaction'ını hemen kapat; broadcast ayrı — uzun süre transaction tutma.
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }

        // With no pending rows, nothing is published and no second transaction is opened.
        if (rows.Count == 0)
        {
            return 0;
        }

        var envelopes = rows
            .Select(r => new RealtimeEnvelope(
                MessageId: r.MessageId,
                AggregateType: r.AggregateType,
                AggregateId: r.AggregateId,
                Operation: r.Operation,
                PayloadJson: r.PayloadJson,
                OccurredAtUtc: r.OccurredAtUtc,
                RowVersion: 0,
                TenantId: r.TenantId == Guid.Empty ? null : r.TenantId))
            .Select(RealtimePayloadRedactor.ForBroadcast)
            .ToList();

        // If publishing throws, no row is stamped, so the same rows are selected again on the next
        // call.
        await _broadcaster.PublishAsync(envelopes, ct).ConfigureAwait(false);

        // İkinci transaction: broadcast edilenleri işaretle. Broadcast zaten yolda — işaretleme başarısız olursa
        // bir sonraki tur aynı satırlar tekrar envelope'lanır (idempotent tüketici varsayımı).
        await using var markScope = _scopes.CreateAsyncScope();
        var markUow = markScope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        await markUow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Ids come from the rows that were read, not from the envelopes after redaction.
            var ids = rows.Select(r => r.MessageId).ToArray();
            await markUow.Connection.ExecuteAsync(
                    new CommandDefinition(
                        MarkDispatchedSql,
                        new { Ids = ids, Now = DateTime.UtcNow },
                        transaction: markUow.Transaction,
                        cancellationToken: ct))
                .ConfigureAwait(false);
            await markUow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            // The exception is rethrown after rollback, so the log line and the count are skipped
            // on failure.
            await markUow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }

        _logger.LogInformation("Outbox dispatch: {Count} envelope(s) broadcast edildi.", rows.Count);
        return rows.Count;
    }

    /// <summary>
    /// This is the Dapper mapping target for SelectSql. Its TenantId is a non-nullable Guid, which
    /// is why it is converted to null when building envelopes.
    /// </summary>
    private sealed record OutboxRow(
        Guid MessageId,
        string AggregateType,
        Guid AggregateId,
        string Operation,
        string PayloadJson,
        DateTime OccurredAtUtc,
        Guid TenantId);
}
