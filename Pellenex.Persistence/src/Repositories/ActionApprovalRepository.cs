/*
 * Stores, checks and consumes one-time action approvals for the current tenant using Dapper on the
 * unit of work's connection and transaction, and enqueues an outbox entry after each insert and
 * update. ConsumeAsync locks the matching open rows and tests the presented token against each
 * stored salted hash through Verify. Verify relies on Base64Url to decode and re-encode the stored
 * parts.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Sales;
using System.Security.Cryptography;
using System.Text;
using Dapper;

namespace Pellenex.Persistence.Repositories;

internal sealed class ActionApprovalRepository : DapperRepositoryBase<ActionApproval>, IActionApprovalRepository
{
    private readonly IClock _clock;
    public ActionApprovalRepository(IUnitOfWork uow, IOutboxEnqueuer outbox, ITenantContext tenant, IClock clock)
        : base(uow, outbox, tenant) => _clock = clock;
    protected override string TableName => "action_approvals";

    /// <summary>
    /// Returns the consumed approval, or null when none matches; the caller's nowUtc, not the
    /// clock, decides expiry and becomes the used time.
    /// </summary>
    public async Task<ActionApproval?> ConsumeAsync(string token, string capability, Guid? saleId, Guid actorUserId, DateTime nowUtc, CancellationToken ct = default)
    {
        // FOR UPDATE holds row locks inside Uow.Transaction until it ends, so a concurrent
        // consumer waits; IS NOT DISTINCT FROM lets a null saleId match a null sale_id. Candidates
        // are tried oldest first.
        var candidates = (await Uow.Connection.QueryAsync<ActionApproval>(new CommandDefinition(@"
SELECT * FROM action_approvals
WHERE tenant_id=@TenantId AND capability=@Capability
  AND sale_id IS NOT DISTINCT FROM @SaleId AND used_at_utc IS NULL
  AND expires_at_utc > @Now AND is_deleted=false
ORDER BY created_at_utc FOR UPDATE;", new { TenantId = Tenant.TenantId, Capability = capability, SaleId = saleId, Now = nowUtc }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false)).AsList();
        foreach (var candidate in candidates)
        {
            // An approval is never consumed by its own approver, and a token mismatch skips to the
            // next candidate instead of ending the search.
            if (candidate.ApproverUserId == actorUserId || !Verify(token, candidate.TokenHash)) continue;
            var updated = await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE action_approvals SET used_at_utc=@Now,updated_at_utc=@Now,updated_by=@Actor
WHERE id=@Id AND tenant_id=@TenantId AND used_at_utc IS NULL;", new { candidate.Id, TenantId = Tenant.TenantId, Now = nowUtc, Actor = actorUserId }, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
            // The used_at_utc IS NULL guard lets only one update claim a row; any other count
            // moves on to the next candidate.
            if (updated == 1)
            {
                candidate.UsedAtUtc = nowUtc;
                return candidate;
            }
        }
        return null;
    }

    public override async Task InsertAsync(ActionApproval entity, CancellationToken ct = default)
    {
        Fill(entity);
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
INSERT INTO action_approvals
 (id,tenant_id,capability,sale_id,approver_user_id,requested_by,token_hash,expires_at_utc,used_at_utc,
  created_at_utc,created_by,updated_at_utc,updated_by,is_deleted)
VALUES (@Id,@TenantId,@Capability,@SaleId,@ApproverUserId,@RequestedBy,@TokenHash,@ExpiresAtUtc,@UsedAtUtc,
        @CreatedAtUtc,@CreatedBy,@UpdatedAtUtc,@UpdatedBy,@IsDeleted);", entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "insert", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    public override async Task UpdateAsync(ActionApproval entity, CancellationToken ct = default)
    {
        entity.UpdatedAtUtc = _clock.UtcNow;
        await Uow.Connection.ExecuteAsync(new CommandDefinition(@"
UPDATE action_approvals SET used_at_utc=@UsedAtUtc,updated_at_utc=@UpdatedAtUtc,updated_by=@UpdatedBy
WHERE id=@Id AND tenant_id=@TenantId AND is_deleted=false;", entity, Uow.Transaction, cancellationToken: ct)).ConfigureAwait(false);
        await Outbox.EnqueueAsync(TableName, entity.Id, "update", OutboxJson.Serialize(entity), ct).ConfigureAwait(false);
    }

    private void Fill(ActionApproval e)
    {
        if (e.Id == Guid.Empty) e.Id = Guid.NewGuid();
        e.TenantId = Tenant.TenantId;
        e.CreatedAtUtc = e.CreatedAtUtc == default ? _clock.UtcNow : e.CreatedAtUtc;
        e.UpdatedAtUtc = _clock.UtcNow;
    }

    private static bool Verify(string token, string stored)
    {
        // The stored value is split into salt and hash at the first dot; any other shape fails.
        var parts = stored.Split('.', 2);
        if (parts.Length != 2) return false;
        // Malformed Base64Url throws FormatException, which is treated as a mismatch.
        try
        {
            var salt = Base64Url.Decode(parts[0]);
            var expected = Base64Url.Decode(parts[1]);
            // The hash covers the Base64Url salt, a dot and the raw token as UTF-8;
            // FixedTimeEquals returns false for different lengths.
            var actual = SHA256.HashData(Encoding.UTF8.GetBytes(Base64Url.Encode(salt) + "." + token));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException) { return false; }
    }
}
internal static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Restores the padding Encode trims: 22 characters get (4 - 2) % 4 = 2 '=' signs, 24 get none.
    /// </summary>
    public static byte[] Decode(string value)
        => Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
}
