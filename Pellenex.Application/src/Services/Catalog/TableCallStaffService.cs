/*
 * Gives staff the open table calls of their POS session's branch and lets them acknowledge one.
 * ListOpenAsync only reads, inside a unit of work that is always rolled back. AcknowledgeAsync
 * loads the call and treats calls from other branches as missing. It moves an Open call to
 * Acknowledged, commits, and broadcasts only when something changed. TableCallBroadcast is also
 * used by the guest service. It sends id, branch, table, kind and status as JSON in a realtime
 * envelope and logs publish failures instead of throwing.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Realtime;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Garsonun masa çağrılarını gördüğü ve onayladığı yüzey.</summary>
public sealed class TableCallStaffService
{
    private IUnitOfWork _uow;
    private ITableCallRepository _calls;
    private IPosSession _session;
    private IClock _clock;
    private IRealtimeBroadcaster _broadcaster;
    private ITenantContext _tenant;
    private ILogger<TableCallStaffService> _logger;

    public TableCallStaffService(
        IUnitOfWork uow,
        ITableCallRepository calls,
        IPosSession session,
        IClock clock,
        IRealtimeBroadcaster broadcaster,
        ITenantContext tenant,
        ILogger<TableCallStaffService> logger)
    {
        _uow = uow;
        _calls = calls;
        _session = session;
        _clock = clock;
        _broadcaster = broadcaster;
        _tenant = tenant;
        _logger = logger;
    }

    /// <summary>Şubedeki açık çağrılar.</summary>
    public async Task<IReadOnlyList<TableCallView>> ListOpenAsync(CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var open = await _calls.ListOpenAsync(_session.BranchId, ct).ConfigureAwait(false);
            // ToList materialises the views before the finally block rolls back, so the returned
            // list does not depend on the closed unit of work.
            return open.Select(ToView).ToList();
        }
        finally
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Çağrı onayı. Kendi şubesine ait olmayan çağrılar <c>not_found</c> olur.
    /// Zaten onaylanmış çağrı için idempotent: tekrar güncelleme/bildirim göndermez.
    /// </summary>
    public async Task<Result<TableCallView>> AcknowledgeAsync(Guid id, CancellationToken ct = default)
    {
        // changed stays false for calls that are not Open, so a repeated acknowledge causes no
        // second write and no broadcast.
        bool changed = false;
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        TableCallRow row;
        try
        {
            var found = await _calls.GetForUpdateAsync(id, ct).ConfigureAwait(false);
            // A call from another branch gets the same not_found as a missing id, so the two cases
            // cannot be told apart.
            if (found is null || found.BranchId != _session.BranchId)
            {
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return Result.Failure<TableCallView>(Error.NotFound("Çağrı bulunamadı."));
            }

            row = found;
            // Any status other than Open passes through unchanged and is returned as it is.
            if (row.Status == "Open")
            {
                var now = _clock.UtcNow;
                await _calls.AcknowledgeAsync(id, _session.UserId, _session.DisplayName, now, ct)
                    .ConfigureAwait(false);
                // The in-memory row is updated to match the write, so the returned view and the
                // broadcast carry the new state without re-reading it.
                row.Status = "Acknowledged";
                row.AcknowledgedAtUtc = now;
                row.AcknowledgedBy = _session.UserId;
                row.AcknowledgedByName = _session.DisplayName;
                changed = true;
            }

            // The commit runs even when nothing changed, ending the unit of work either way.
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // Operation "update" with row.Status (now Acknowledged) lets listeners replace the call
        // that was announced earlier with "insert".
        if (changed)
            await TableCallBroadcast.PublishAsync(
                    _broadcaster, _clock, _tenant, _logger,
                    row.Id, row.BranchId, row.TableId, row.Kind, row.Status, "update", ct)
                .ConfigureAwait(false);

        return Result.Success(ToView(row));
    }

    /// <summary>
    /// Only the acknowledger's display name reaches the view; the AcknowledgedBy id is left out.
    /// </summary>
    private static TableCallView ToView(TableCallRow r) => new(
        r.Id, r.TableId, r.TableCode, r.TableName, r.Kind, r.Status, r.CreatedAtUtc, r.AcknowledgedAtUtc, r.AcknowledgedByName);
}

/// <summary>Çağrı değişikliğini canlı kanala yayar; yayın hatası yalnızca loglanır,
/// işlemi bozmaz.</summary>
internal static class TableCallBroadcast
{
    public const string AggregateType = "table_calls";

    public static async Task PublishAsync(
        IRealtimeBroadcaster broadcaster, IClock clock, ITenantContext tenant, ILogger logger,
        Guid id, Guid branchId, Guid tableId, string kind, string status, string operation, CancellationToken ct)
    {
        try
        {
            // Serialization sits inside the try, so a serializer failure is logged just like a
            // publish failure.
            var payload = System.Text.Json.JsonSerializer.Serialize(
                new { id, branchId, tableId, kind, status }, Json);
            // Every publish gets a fresh MessageId and RowVersion 0. An empty tenant id is sent as
            // null.
            await broadcaster.PublishAsync([new Pellenex.Realtime.Contracts.RealtimeEnvelope(
                MessageId: Guid.NewGuid(),
                AggregateType: AggregateType,
                AggregateId: id,
                Operation: operation,
                PayloadJson: payload,
                OccurredAtUtc: clock.UtcNow,
                RowVersion: 0,
                TenantId: tenant.TenantId == Guid.Empty ? null : tenant.TenantId)], ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded from the catch and propagates; every other failure becomes
            // a warning keyed by table id.
            logger.LogWarning(ex, "{TableId} masa çağrısı yayını başarısız", tableId);
        }
    }

    /// <summary>
    /// Web defaults produce camelCase names such as branchId in the payload.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
}
