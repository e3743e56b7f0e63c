/*
 * Issues, revokes, checks and lists one sync key per branch for the current tenant. Issuing makes
 * a random key, stores only its SHA-256 hex digest and a short prefix, and returns the raw key
 * once. VerifyAsync hashes a presented key and compares it to the stored digest in constant time.
 * Revoking stamps revoked_at_utc rather than deleting, and reissuing overwrites the branch's row.
 * Each method opens its own local connection and filters by the context's tenant id.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Dapper;

namespace Pellenex.Persistence.Sync;

/// <summary>
/// 지점 간이 POS 인증 키 저장소 (외부 연동 ④ 토대). 원시 키는 발급 응답으로 1회만 돌려주고,
/// DB에는 SHA-256 해시 + 식별 프리픽스만 보관한다. 폐기는 감사를 위해 행을 제거하지 않고 revoked_at_utc 를 채운다.
/// </summary>
internal sealed class SyncBranchCredentialStore : ISyncBranchCredentialStore
{
    private const string KeyPrefix = "bsk_";
    private readonly INpgsqlConnectionFactory _factory;
    private readonly ITenantContext _tenant;
    private readonly IClock _clock;

    public SyncBranchCredentialStore(INpgsqlConnectionFactory factory, ITenantContext tenant, IClock clock)
    {
        _factory = factory;
        _tenant = tenant;
        _clock = clock;
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over UTF-8 bytes is always 64 characters, so issue and verify
    /// produce identical text for the same key.
    /// </summary>
    public static string Hash(string key)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public async Task<SyncBranchKeyIssued?> IssueAsync(Guid branchId, Guid? issuedBy, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();

        var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS(SELECT 1 FROM branches WHERE id = @Id AND tenant_id = @T AND is_deleted = false);",
            new { Id = branchId, T = _tenant.TenantId }, cancellationToken: ct)).ConfigureAwait(false);
        // Missing, soft-deleted or other-tenant branches get null and no row is written; an
        // inactive branch still gets a key, though VerifyAsync will reject it.
        if (!exists)
        {
            return null; // 존재하지 않는 지점
        }

        // 32 random bytes give 44 Base64 characters ending in one '='; trimming it and swapping
        // '+' and '/' leaves 43 URL-safe characters, so a key is 47 characters.
        var key = KeyPrefix + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // 'bsk_' plus six random characters, kept in the clear so a listed entry can be matched to
        // a key a branch holds.
        var prefix = key[..10];
        var now = _clock.UtcNow;

        // A conflict on branch_id replaces the hash and prefix, resets created_* and clears
        // revoked_*, so the previous key stops verifying.
        await conn.ExecuteAsync(new CommandDefinition(@"
INSERT INTO sync_branch_credentials
    (branch_id, tenant_id, key_hash, key_prefix, created_at_utc, created_by, revoked_at_utc, revoked_by, updated_at_utc, updated_by)
VALUES (@B, @T, @H, @P, @Now, @By, NULL, NULL, @Now, @By)
ON CONFLICT (branch_id) DO UPDATE SET
    key_hash = EXCLUDED.key_hash, key_prefix = EXCLUDED.key_prefix,
    created_at_utc = EXCLUDED.created_at_utc, created_by = EXCLUDED.created_by,
    revoked_at_utc = NULL, revoked_by = NULL,
    updated_at_utc = EXCLUDED.updated_at_utc, updated_by = EXCLUDED.updated_by;",
            new { B = branchId, T = _tenant.TenantId, H = Hash(key), P = prefix, Now = now, By = issuedBy },
            cancellationToken: ct)).ConfigureAwait(false);

        return new SyncBranchKeyIssued(branchId, key, prefix, now);
    }

    public async Task<bool> RevokeAsync(Guid branchId, Guid? revokedBy, CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        var rows = await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE sync_branch_credentials
SET revoked_at_utc = @Now, revoked_by = @By, updated_at_utc = @Now, updated_by = @By
WHERE branch_id = @B AND tenant_id = @T AND revoked_at_utc IS NULL;",
            new { B = branchId, T = _tenant.TenantId, Now = _clock.UtcNow, By = revokedBy },
            cancellationToken: ct)).ConfigureAwait(false);
        // False when the branch has no row or its key is already revoked, because revoked rows are
        // excluded.
        return rows > 0;
    }

    public async Task<bool> VerifyAsync(Guid branchId, string key, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        await using var conn = _factory.CreateLocal();
        // Null unless the credential is unrevoked and undeleted and its branch is active and
        // undeleted.
        var storedHash = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(@"
SELECT c.key_hash FROM sync_branch_credentials c
JOIN branches b ON b.id = c.branch_id AND b.is_deleted = false AND b.is_active = true
WHERE c.branch_id = @B AND c.tenant_id = @T AND c.revoked_at_utc IS NULL AND c.is_deleted = false;",
            new { B = branchId, T = _tenant.TenantId }, cancellationToken: ct)).ConfigureAwait(false);

        if (storedHash is null)
        {
            return false;
        }

        // 타이밍 공격 방지: 고정 시간 해시 비교
        var candidate = Hash(key);
        // The stored value was written by Hash, so both sides are 64 ASCII hex bytes.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(storedHash), Encoding.ASCII.GetBytes(candidate));
    }

    public async Task<IReadOnlyList<SyncBranchCredentialInfo>> ListAsync(CancellationToken ct = default)
    {
        await using var conn = _factory.CreateLocal();
        // Revoked keys are listed too, with RevokedAtUtc set; only the prefix leaves the store,
        // never the hash.
        var rows = await conn.QueryAsync<SyncBranchCredentialInfo>(new CommandDefinition(@"
SELECT c.branch_id AS BranchId, b.code AS BranchCode, b.name AS BranchName, c.key_prefix AS KeyPrefix,
       c.created_at_utc AS CreatedAtUtc, c.revoked_at_utc AS RevokedAtUtc
FROM sync_branch_credentials c JOIN branches b ON b.id = c.branch_id
WHERE c.tenant_id = @T AND c.is_deleted = false
ORDER BY b.code;",
            new { T = _tenant.TenantId }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.AsList();
    }
}
