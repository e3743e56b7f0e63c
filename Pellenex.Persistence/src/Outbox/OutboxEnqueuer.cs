/*
 * Records each data change twice: once as an outbox_messages row written inside the caller's
 * unit-of-work transaction, and once as a realtime envelope added to the shared pending buffer for
 * later broadcast. Both carry the same generated id, aggregate type, operation, payload and
 * timestamp, so a buffered envelope can be matched to its row. The branch id stored on the row is
 * resolved on every call from the current POS session, then the payload JSON, then configuration.
 * The insert runs first, so an envelope is buffered only after its row has been written.
 */
using System.Data.Common;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Realtime.Contracts;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Pellenex.Persistence.Outbox;

/// <summary>
/// Writes an outbox message on the caller's connection and transaction and
/// buffers a matching realtime envelope for broadcast.
/// </summary>
internal sealed class OutboxEnqueuer : IOutboxEnqueuer
{
    /// <summary>
    /// The payload is cast to jsonb in SQL, so a string that isn't valid JSON makes the insert
    /// fail. retry_count always starts at 0.
    /// </summary>
    private const string InsertSql = @"
INSERT INTO outbox_messages
  (id, tenant_id, aggregate_type, aggregate_id, operation, payload_json, occurred_at_utc, retry_count, branch_id)
VALUES
  (@Id, @TenantId, @AggregateType, @AggregateId, @Operation, @PayloadJson::jsonb, @OccurredAtUtc, 0, @BranchId);
";

    private readonly IUnitOfWork _uow;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;
    private readonly PendingRealtimeEnvelopes _pending;
    private readonly IServiceProvider _services;

    public OutboxEnqueuer(IUnitOfWork uow, ITenantContext tenant, IClock clock, PendingRealtimeEnvelopes pending, IServiceProvider services)
    {
        _uow = uow;
        _tenant = tenant;
        _clock = clock;
        _pending = pending;
        _services = services;
    }

    /// <summary>
    /// The tenant id goes into the row as it is, but the envelope gets null when it is Guid.Empty.
    /// </summary>
    public async Task EnqueueAsync(string aggregateType, Guid aggregateId, string operation, string payloadJson, CancellationToken ct = default)
    {
        var id = Guid.NewGuid();
        var occurredAtUtc = _clock.UtcNow;
        var branchId = ResolveBranchId(payloadJson);
        await _uow.Connection.ExecuteAsync(new CommandDefinition(
            InsertSql,
            new
            {
                Id = id,
                TenantId = _tenant.TenantId,
                AggregateType = aggregateType,
                AggregateId = aggregateId,
                Operation = operation,
                PayloadJson = payloadJson,
                OccurredAtUtc = occurredAtUtc,
                BranchId = branchId,
            },
            transaction: _uow.Transaction,
            cancellationToken: ct)).ConfigureAwait(false);

        // The buffered envelope carries the same id, type and payload as the outbox row.
        _pending.Add(RealtimePayloadRedactor.ForBroadcast(new RealtimeEnvelope(
            id, aggregateType, aggregateId, operation, payloadJson, occurredAtUtc,
            RowVersion: 0L,
            TenantId: _tenant.TenantId == Guid.Empty ? null : _tenant.TenantId)));
    }

    // Branch resolution order: the current POS session, then a branch id in the
    // payload, then the "Sync:BranchId" configuration value.
    private Guid? ResolveBranchId(string payloadJson)
    {
        try
        {
            // If resolving IPosSession throws InvalidOperationException, the code moves on to the
            // payload lookup. It does the same when no session is registered or the session's
            // BranchId is empty.
            var session = _services.GetService<IPosSession>();

            if (session is not null && session.BranchId != Guid.Empty)
                return session.BranchId;
        }
        catch (InvalidOperationException)
        {
        }

        var fromPayload = ReadPayloadBranchId(payloadJson);

        if (fromPayload.HasValue)
            return fromPayload;

        // The value must parse as a non-empty Guid. Anything else, or no registered
        // IConfiguration, gives null and the row is written without a branch.
        var raw = _services.GetService<IConfiguration>()?["Sync:BranchId"];

        if (Guid.TryParse(raw, out var fromConfig) && fromConfig != Guid.Empty)
            return fromConfig;

        return null;
    }

    private static Guid? ReadPayloadBranchId(string payloadJson)
    {
        // Malformed JSON is caught here and treated as carrying no branch id.
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);

            // A payload whose root is an array or a scalar has no branch id.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Only these three exact spellings count. A non-string value, an unparsable string
                // or an empty Guid is skipped and the scan goes on. For example, with {"branchId":
                // 5, "branch_id": "<valid guid>"} the first property is skipped and the second
                // property's Guid is returned.
                if (!(prop.NameEquals("BranchId") || prop.NameEquals("branchId") || prop.NameEquals("branch_id")))
                    continue;

                if (prop.Value.ValueKind != JsonValueKind.String)
                    continue;

                if (prop.Value.TryGetGuid(out var parsed) && parsed != Guid.Empty)
                    return parsed;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
