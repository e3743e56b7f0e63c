/*
 * Takes a snapshot of this branch database's sync health and queues it for upload. PublishAsync
 * sends one command with two statements: the first upserts a sync_branch_status row whose columns
 * each come from a subquery, the second copies that row as JSON into outbox_messages. StatusId
 * fixes the row id per branch, so repeated calls refresh one row.
 */
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Dapper;

namespace Pellenex.Persistence.Sync;

/// <summary>
/// 지점이 자신의 가동 상태(outbox 백로그·거절 수·인바운드 격리·HQ 버전·수신 상태·마지막 수신 시각)를 SyncBranchStatus 행으로
/// 게시하고 outbox 로 넘긴다(양방향 ⑧ B). id 는 지점별 결정적 Guid(재실행해도 같은 행)이고, 값은 현재 지점 DB 에서
/// 산출해 상태 행을 UPSERT 한 뒤 같은 명령에서 outbox 메시지를 삽입한다.
/// </summary>
internal sealed class SyncBranchStatusPublisher : ISyncBranchStatusPublisher
{
    private readonly INpgsqlConnectionFactory _factory;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public SyncBranchStatusPublisher(INpgsqlConnectionFactory factory, ITenantContext tenant, IClock clock)
    {
        _factory = factory;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// MsgId is new on every call, so each publish adds another 'upsert' outbox message even though
    /// the status row is reused; its realtime_dispatched_at_utc is preset to the same timestamp.
    /// </summary>
    public async Task PublishAsync(Guid branchId, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        var id = StatusId(branchId);

        // The cursor and menu-version subqueries yield NULL when no row exists; the backlog counts
        // only pending messages of upload aggregate types, and the update resets is_deleted so a
        // soft-deleted status row returns.
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO sync_branch_status
    (id, tenant_id, branch_id, reported_at_utc, last_pull_at_utc, outbox_backlog, outbox_rejected,
     inbox_quarantined, inbox_blocked, hq_menu_version, feed_state, created_at_utc, updated_at_utc, is_deleted)
SELECT @Id, @T, @B, @Now,
       (SELECT last_pulled_at_utc FROM sync_cursors WHERE tenant_id = @T),
       (SELECT COUNT(*)::int FROM outbox_messages WHERE sync_state = 'pending' AND aggregate_type = ANY(@Upload)),
       (SELECT COUNT(*)::int FROM outbox_messages WHERE sync_state = 'rejected'),
       (SELECT COUNT(*)::int FROM inbox_messages WHERE status = 'quarantined'),
       (SELECT COUNT(*)::int FROM inbox_messages WHERE status = 'blocked'),
       (SELECT MAX(version) FROM menu_publications WHERE tenant_id = @T AND is_hq = true AND is_deleted = false),
       (SELECT feed_state FROM sync_cursors WHERE tenant_id = @T),
       @Now, @Now, false
ON CONFLICT (id) DO UPDATE SET
    reported_at_utc = EXCLUDED.reported_at_utc, last_pull_at_utc = EXCLUDED.last_pull_at_utc,
    outbox_backlog = EXCLUDED.outbox_backlog, outbox_rejected = EXCLUDED.outbox_rejected,
    inbox_quarantined = EXCLUDED.inbox_quarantined, inbox_blocked = EXCLUDED.inbox_blocked,
    hq_menu_version = EXCLUDED.hq_menu_version, feed_state = EXCLUDED.feed_state,
    updated_at_utc = EXCLUDED.updated_at_utc, is_deleted = false;

INSERT INTO outbox_messages (id, tenant_id, branch_id, aggregate_type, aggregate_id, operation, payload_json, occurred_at_utc,
                             retry_count, realtime_dispatched_at_utc)
SELECT @MsgId, x.tenant_id, x.branch_id, 'sync_branch_status', x.id, 'upsert', to_jsonb(x), @Now, 0, @Now
FROM sync_branch_status x WHERE x.id = @Id;",
            new
            {
                Id = id,
                T = _tenant.TenantId,
                B = branchId,
                Now = _clock.UtcNow,
                MsgId = Guid.NewGuid(),
                Upload = SyncDirectionPolicy.UploadAggregates.ToArray()
            },
            cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <summary>지점별 결정적 상태 행 id(지점당 1행).</summary>
    internal static Guid StatusId(Guid branchId)
    {
        // MD5 yields exactly the 16 bytes a Guid takes, so the same branch id always maps to the
        // same status id.
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes($"sync-branch-status|{branchId:N}"));
        return new Guid(bytes);
    }
}
