using System.Data.Common;
using System.Globalization;
using System.Text.Json.Nodes;
using Pellenex.Application.Abstractions.Sync;
using Dapper;

namespace Pellenex.Persistence.Sync;

// HQ sync model — HQ-side trust boundary.
// A branch (and the HQ replicating a branch's record up) may only write
// the aggregate rows its own branch owns, and only rows whose parent chain belongs
// to it. Every payload is validated BEFORE it is applied to any aggregate table:
// a payload that violates the rules below is rejected, and the whole inbox envelope
// rolls back — no row of the batch is left half-applied.
internal static class SyncOwnershipGuard
{
    private const int MaxParentDepth = 4;

    // Enforces the ownership contract for one aggregate-row apply. Returns the JSON to
    // apply (rewritten on the HQ->branch path). Throws a SyncApplyDecisionException to
    // reject the payload. Records the owner of newly inserted rows for the branch
    // path, so existing row ownership stays derivable for the next batch.
    public static string Enforce(
        SyncApplyScope? scope,
        Guid tenantId,
        Guid inboxId,
        string aggregateType,
        Guid aggregateId,
        string operation,
        JsonObject payload,
        string snakeJson,
        SyncDirection direction,
        long? incomingOriginSeq,
        long? serverRowVersion = null)
    {
        // Only the branch->HQ and HQ->branch paths are guarded; any other direction
        // passes through unchanged.
        if (direction is not (SyncDirection.UploadOnly or SyncDirection.DownloadOnly))
            return snakeJson;

        // This throws outside the decision types, so it is not turned into a reject or a retry.
        if (scope is null)
            throw new InvalidOperationException("Sync sahiplik denetimi apply transaction'ı dışında çağrıldı.");

        var isDelete = operation.Equals("delete", StringComparison.OrdinalIgnoreCase);

        // HQ->branch: keep the ledger columns other branches advanced (stok, kasa, hesap)
        // on update and stamp row_version=0 so this echo cannot steal that authority.
        if (direction == SyncDirection.DownloadOnly)
            return PreserveBranchLedger(scope, aggregateType, aggregateId, payload, snakeJson,
                isDelete, serverRowVersion);

        return EnforceUpload(scope, tenantId, inboxId, aggregateType, aggregateId, payload, snakeJson,
            isDelete, incomingOriginSeq);
    }

    // HQ->branch echo rule: the HQ->branch pull carries EVERY entity to EVERY
    // branch (a pure origin filter otherwise loops a branch's own rows straight back).
    // When a branch re-receives its own entity, its snapshot of a column other branches
    // have since advanced (stok, kasa, hesap) is stale — applying it would erase those
    // forward sales. For those columns the branch must keep its current LOCAL value, and
    // its echo is recorded as a fresh local change (row_version rewritten to 0).
    private static string PreserveBranchLedger(SyncApplyScope scope, string table, Guid id,
        JsonObject payload, string snakeJson, bool isDelete, long? serverRowVersion)
    {
        // On this early return row_version is not rewritten, so the payload keeps its own.
        if (isDelete || !SyncOwnershipPolicy.BranchLocalLedgerColumns.TryGetValue(table, out var ledgerCols))
            return snakeJson;   // a delete is authoritative; a missing map entry keeps the payload

        foreach (var col in ledgerCols)
        {
            // col comes from the static SyncOwnershipPolicy.BranchLocalLedgerColumns dictionary,
            // never from external input — Dapper parameterizes @Id, so this stays injection-safe.
            var local = scope.Connection.QuerySingleOrDefault<decimal?>(
                new CommandDefinition($"SELECT {col} FROM {table} WHERE id = @Id FOR UPDATE;",
                    new { Id = id }, scope.Transaction, flags: CommandFlags.Buffered));
            // A missing row and a NULL column both become 0.
            payload[col] = local ?? 0m;   // a brand-new-here row has no local row -> default 0
        }

        // Keep the row_version this row arrived with (or the server's, when the payload has
        // none) under hq_row_version, and always reset the local row_version to 0.
        var incomingRowVersion = TryReadLong(payload, "row_version");
        // Payload row_version 12 stamps 12. A missing, zero or unreadable one with
        // serverRowVersion 30 stamps 30. With neither present, it stamps 0.
        var stampedRowVersion = incomingRowVersion is > 0
            ? incomingRowVersion.Value
            : serverRowVersion ?? 0;
        payload["hq_row_version"] = stampedRowVersion;
        payload["row_version"] = 0L;

        if (table == "customers")
            PreserveErasureTombstone(scope, id, payload);

        // The payload is re-serialized here, so the edited ledger, version and erasure fields
        // replace the incoming JSON.
        return payload.ToJsonString();
    }

    // Customer erasure is terminal. A later edit must not clear the HQ-owned erasure
    // timestamp through the HQ->branch path; retained erasure state wins over a stale
    // branch snapshot. Existing rows use their current value; inserted rows keep the
    // incoming row as their tombstone state.
    private static void PreserveErasureTombstone(SyncApplyScope scope, Guid id, JsonObject payload)
    {
        var local = scope.Connection.QuerySingleOrDefault<DateTime?>(
            new CommandDefinition("SELECT erased_at_utc FROM customers WHERE id = @Id FOR UPDATE;",
                new { Id = id }, scope.Transaction, flags: CommandFlags.Buffered));
        var incoming = TryReadDateTime(payload, "erased_at_utc");
        // A local erasure wins over the incoming one. A later payload with erased_at_utc null
        // cannot revive an erased customer. A new row takes the incoming timestamp.
        var preserved = local ?? incoming;
        if (preserved is null)
        {
            payload["erased_at_utc"] = null;
            return;
        }

        // The round-trip format keeps up to seven fractional digits and drops trailing zeros.
        payload["erased_at_utc"] = preserved.Value.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
        // Scrubbing runs whenever an erasure is kept, including one that only the incoming payload
        // carries.
        payload["name"] = "Silinmiş müşteri";
        foreach (var column in SyncOwnershipPolicy.CustomerPersonalColumns)
            payload[column] = null;
        payload["is_active"] = false;
    }

    // Branch->hq rule: branch-owned rows arrive
    // from the branch's outbox; globally owned masters flow separately in HQ->branch pull.
    private static string EnforceUpload(SyncApplyScope scope, Guid tenantId, Guid inboxId,
        string table, Guid id, JsonObject payload, string snakeJson, bool isDelete,
        long? incomingOriginSeq)
    {
        var connection = scope.Connection;
        var transaction = scope.Transaction;

        // The sender comes from the inbox row and never from the payload, so a payload cannot name
        // its own branch.
        var senderBranch = connection.QuerySingleOrDefault<Guid?>(new CommandDefinition(
            "SELECT branch_id FROM inbox_messages WHERE id = @Id;",
            new { Id = inboxId }, transaction, flags: CommandFlags.Buffered));
        if (senderBranch is null)
            throw Reject("Gönderen şube kimliği bilinmiyor; " + table + " kaydı yazılmadı.");
        var sender = senderBranch.Value;
        // An origin_seq of zero or below is treated as absent, so it can never be judged stale or
        // move the record.
        var record = incomingOriginSeq is > 0 ? incomingOriginSeq : null;

        // The branch may only move its own rows. Branch-scoped tables state it outright.
        if (SyncOwnershipPolicy.BranchScoped.Contains(table))
        {
            var branchId = TryReadGuid(payload, "branch_id");
            // A delete may omit branch_id, but one it carries must still match the sender.
            if (branchId is null && !isDelete)
                throw Reject(table + " kaydında branch_id eksik.");
            if (branchId is not null && branchId.Value != sender)
                throw Reject($"{table} kaydının şubesi ({branchId.Value}) gönderen şubeyle ({sender}) uyuşmuyor.");
        }

        // Child tables are owned through their parent.
        if (SyncOwnershipPolicy.ParentOf.TryGetValue(table, out var parent))
        {
            var parentId = TryReadGuid(payload, parent.ForeignKey);
            if (parentId is null)
            {
                // A delete without the parent column reads it from the stored row. If that row is
                // gone too, the parent check is skipped.
                parentId = isDelete ? ReadForeignKey(scope, table, parent.ForeignKey, id) : null;
                if (parentId is null && !isDelete)
                    throw Reject(table + " kaydında " + parent.ForeignKey + " eksik.");
            }

            if (parentId is not null)
            {
                // A parent that has not arrived yet makes the child retryable instead of rejected,
                // so out-of-order batches still converge.
                var owner = ResolveOwner(scope, parent.ParentTable, parentId.Value, 0);
                if (!owner.Known)
                    throw new SyncApplyDecisionException(SyncApplyDecision.Blocked,
                        $"{table} için ebeveyn {parent.ParentTable} ({parentId.Value}) henüz yok; " +
                        $"ebeveyn gelince yeniden denenecek.");

                if (owner.BranchId != sender)
                    throw Reject(table + " kaydının ebeveyni (" + parent.ParentTable + ") başka şubeye ait; yazılmadı.");
            }
        }

        // A delete carries no references worth checking, so only inserts and updates are held to
        // them.
        if (!isDelete)
            EnforceFinancialReferences(scope, tenantId, sender, table, payload);

        // The aggregate's recorded origin is the authority once it exists: a branch can
        // move its own row but no other one. For an existing row it also moves the record
        // forward and rejects a stale (already-superseded) origin_seq.
        var origin = connection.QuerySingleOrDefault<OriginRow>(new CommandDefinition(@"
SELECT owner_branch_id AS Owner, last_origin_seq AS LastSeq FROM sync_aggregate_origins
WHERE aggregate_type = @T AND aggregate_id = @Id FOR UPDATE;",
            new { T = table, Id = id }, transaction, flags: CommandFlags.Buffered));
        // FOR UPDATE holds the origin row until the envelope commits, so two applies for the same
        // aggregate cannot both pass the sequence check.
        if (origin is not null)
        {
            if (origin.Owner != sender)
                throw Reject($"{table} ({id}) başka şubeye ait; merkez/diğer şube bu kaydı değiştiremez.");

            // Equal counts as stale. With LastSeq 7, an incoming 7 is Stale and an incoming 8
            // advances the record to 8. When no positive origin_seq arrived, neither the stale
            // check nor the advance runs.
            if (record is { } seq && seq <= origin.LastSeq)
                throw new SyncApplyDecisionException(SyncApplyDecision.Stale,
                    $"{table} ({id}) eski sürüm: gelen sıra {seq}, son uygulanan {origin.LastSeq}.");

            if (record is { } newSeq)
                connection.Execute(new CommandDefinition(@"
UPDATE sync_aggregate_origins SET last_origin_seq = @Seq, updated_at_utc = NOW() AT TIME ZONE 'utc'
WHERE aggregate_type = @T AND aggregate_id = @Id;",
                    new { T = table, Id = id, Seq = newSeq }, transaction, flags: CommandFlags.Buffered));

            // The payload is applied exactly as received.
            return snakeJson;
        }

        // No origin record yet: a genuinely new row (or a pre-ledger one).
        // Refuse to let this branch take a row that already exists in HQ under another
        // owner, or under no branch owner at all.
        var existingOwner = ResolveRowOwner(scope, table, id, 0);
        // An unknown owner means the row is new here, and the branch becomes its owner below.
        if (existingOwner.Known && existingOwner.BranchId != sender)
        {
            throw Reject($"{table} ({id}) merkezde başka bir sahiple kayıtlı; şube bu kaydı değiştiremez.");
        }

        // Seq falls back to 0, so the next positive origin_seq for this row passes the stale
        // check.
        connection.Execute(new CommandDefinition(@"
INSERT INTO sync_aggregate_origins
    (aggregate_type, aggregate_id, tenant_id, owner_branch_id, last_origin_seq, created_at_utc, updated_at_utc)
VALUES (@T, @Id, @Tenant, @Owner, @Seq, NOW() AT TIME ZONE 'utc', NOW() AT TIME ZONE 'utc');",
            new { T = table, Id = id, Tenant = tenantId, Owner = sender, Seq = record ?? 0 },
            transaction, flags: CommandFlags.Buffered));

        return snakeJson;
    }

    // Financial aggregates must reference rows of their own tenant or of their own branch.
    // A reference that is not present yet stays retryable so it can arrive later in the
    // same or a future batch.
    private static void EnforceFinancialReferences(
        SyncApplyScope scope,
        Guid tenantId,
        Guid sender,
        string table,
        JsonObject payload)
    {
        if (!SyncOwnershipPolicy.FinancialReferences.TryGetValue(table, out var references))
            return;

        // Only the first missing reference is reported. A wrong-tenant or wrong-branch reference
        // later in the list still rejects at once, so a permanent fault wins over a retry.
        string? missing = null;
        foreach (var reference in references)
        {
            var id = TryReadGuid(payload, reference.Column);
            // A reference column that is absent or JSON null is not checked.
            if (id is null) continue;

            var label = $"{table}.{reference.Column} ({reference.Target} {id.Value})";
            if (reference.Kind == SyncReferenceKind.TenantMaster)
            {
                var foreignTenant = scope.Connection.QuerySingleOrDefault<Guid?>(new CommandDefinition(
                    "SELECT tenant_id FROM " + reference.Target + " WHERE id = @Id;",
                    new { Id = id.Value }, scope.Transaction, flags: CommandFlags.Buffered));
                // A missing row and a NULL tenant_id both count as not present yet.
                if (foreignTenant is null)
                {
                    missing ??= label;
                    continue;
                }
                if (foreignTenant != tenantId)
                    throw Reject(label + " başka tenant'a ait; " + table + " kaydı yazılmadı.");
                continue;
            }

            var owner = ResolveOwner(scope, reference.Target, id.Value, 0);
            if (!owner.Known) missing ??= label;
            else if (owner.BranchId != sender)
                throw Reject(label + " başka şubeye ait veya şube sahipli değil; " + table +
                             " kaydı yazılmadı.");
        }

        if (missing is not null)
            throw new SyncApplyDecisionException(SyncApplyDecision.Blocked,
                missing + " henüz yok; referans gelince " + table + " yeniden denenecek.");
    }

    /// <summary>
    /// The origin ledger decides first, and the row itself is consulted only when no origin record
    /// exists.
    /// </summary>
    private static (bool Known, Guid? BranchId) ResolveOwner(SyncApplyScope scope, string table, Guid id, int depth)
    {
        var aggregate = scope.Connection.QuerySingleOrDefault<Guid?>(new CommandDefinition(
            "SELECT owner_branch_id FROM sync_aggregate_origins WHERE aggregate_type = @T AND aggregate_id = @Id;",
            new { T = table, Id = id }, scope.Transaction, flags: CommandFlags.Buffered));
        if (aggregate is not null)
            return (Known: true, BranchId: aggregate);

        // No origin record: fall back to the row itself so an existing pre-ledger row is
        // not treated as missing.
        return ResolveRowOwner(scope, table, id, depth);
    }

    // Local evidence for an aggregate that predates sync_aggregate_origins. This fallback
    // is deliberately narrow: Known means the row already exists in HQ.
    private static (bool Known, Guid? BranchId) ResolveRowOwner(
        SyncApplyScope scope,
        string table,
        Guid id,
        int depth)
    {
        // Once the parent walk passes MaxParentDepth hops, the row counts as existing but owned by
        // no branch. Every caller compares BranchId with the sender, so a chain that deep is
        // always refused and never retried.
        if (depth > MaxParentDepth)
            return (Known: true, BranchId: (Guid?)null);

        if (SyncOwnershipPolicy.BranchScoped.Contains(table))
        {
            var branchId = scope.Connection.QuerySingleOrDefault<Guid?>(new CommandDefinition(
                "SELECT branch_id FROM " + table + " WHERE id = @Id;",
                new { Id = id }, scope.Transaction, flags: CommandFlags.Buffered));
            // A branch-scoped row whose branch_id is NULL reads the same as a missing row. Both
            // come back as not known.
            return branchId is not null ? (Known: true, BranchId: branchId) : (Known: false, BranchId: (Guid?)null);
        }

        if (SyncOwnershipPolicy.ParentOf.TryGetValue(table, out var p))
        {
            var parentId = scope.Connection.QuerySingleOrDefault<Guid?>(new CommandDefinition(
                $"SELECT {p.ForeignKey} FROM {table} WHERE id = @Id;",
                new { Id = id }, scope.Transaction, flags: CommandFlags.Buffered));
            if (parentId is null) return (Known: false, BranchId: (Guid?)null);

            return ResolveOwner(scope, p.ParentTable, parentId.Value, depth + 1);
        }

        // Tables that are neither branch-scoped nor children only prove existence, with no owner.
        // An existing row of that kind can therefore never be taken by a branch at 205 or serve as
        // a parent or branch reference.
        var exists = scope.Connection.ExecuteScalar<bool>(new CommandDefinition(
            "SELECT EXISTS(SELECT 1 FROM " + table + " WHERE id = @Id);",
            new { Id = id }, scope.Transaction, flags: CommandFlags.Buffered));
        return (Known: exists, BranchId: (Guid?)null);
    }

    private static Guid? ReadForeignKey(SyncApplyScope scope, string table, string column, Guid id)
        => scope.Connection.QuerySingleOrDefault<Guid?>(new CommandDefinition(
            $"SELECT {column} FROM {table} WHERE id = @Id;",
            new { Id = id }, scope.Transaction, flags: CommandFlags.Buffered));

    private static Guid? TryReadGuid(JsonObject payload, string key)
    {
        if (!payload.TryGetPropertyValue(key, out var node) || node is null) return null;
        // Malformed uuid text in a curated parent column is a permanent payload fault,
        // not a retryable one: surface a clear rejection instead of leaking FormatException.
        if (!Guid.TryParse(node.GetValue<string>(), out var value))
            throw Reject("Sync payload alanı geçersiz GUID: " + key);
        return value;
    }

    private static long? TryReadLong(JsonObject payload, string key)
    {
        if (!payload.TryGetPropertyValue(key, out var node) || node is null) return null;
        // Numbers and numeric strings both parse. Anything else reads as absent instead of
        // failing.
        return long.TryParse(node.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value : null;
    }

    private static DateTime? TryReadDateTime(JsonObject payload, string key)
    {
        if (!payload.TryGetPropertyValue(key, out var node) || node is null) return null;
        // Values without an offset are taken as UTC, and values with one are converted to UTC.
        return DateTime.TryParse(node.ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : null;
    }

    private static SyncApplyDecisionException Reject(string message)
        => new(SyncApplyDecision.Rejected, message);

    /// <summary>
    /// Dapper fills these from the Owner and LastSeq column aliases.
    /// </summary>
    private sealed class OriginRow
    {
        public Guid Owner { get; set; }

        public long LastSeq { get; set; }
    }
}
