/*
 * Splits one cash session (shift) into consecutive segments at given UTC cut instants, and can
 * also preview such a split. PreviewAsync and SplitAsync both open a unit of work, load the
 * session, check the sync node, and validate or suggest cuts. Both then run ApplyAsync, which
 * rewrites the original session as segment 0, inserts a new session per cut, moves records into
 * each one and chains expected cash forward. Preview always rolls back, so it returns real figures
 * without persisting them; SplitAsync commits and, given a request id and an idempotency store,
 * records the request so repeats return the same segment ids.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Sync;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Reporting;
using Pellenex.Domain.Cash;
using Pellenex.Domain.Organization;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Cash;

public sealed class SplitShiftService
{
    /// <summary>
    /// Values for the source field of a preview, telling whether cuts came from Z-number changes,
    /// business-day boundaries, nothing, or the caller.
    /// </summary>
    public const string AutoSourceZNo = "ZNo";
    public const string AutoSourceBusinessDay = "BusinessDay";
    public const string AutoSourceNone = "None";
    public const string AutoSourceManual = "Manual";
    /// <summary>
    /// Upper bound on cuts per split; ValidateCuts rejects more, and SuggestAsync stops collecting
    /// at this count.
    /// </summary>
    public const int MaxCuts = 31;
    public const string SplitNote = "Vardiya bölme ile kapatıldı";
    /// <summary>
    /// Key under which split requests are stored in and looked up from the idempotency store.
    /// </summary>
    private const string Operation = "cash_session.split";

    private readonly IUnitOfWork _uow;
    private readonly ICashSessionRepository _sessions;
    private readonly ICashSessionSplitRepository _split;
    private readonly IReportingRepository _reporting;
    /// <summary>
    /// The settings, idempotency, node and branch dependencies may be null; each null simply turns
    /// off the feature that uses it (business-day offset, request replay, hub branch check).
    /// </summary>
    private readonly IReportSettingsRepository? _settings;
    private readonly IClock _clock;
    private readonly IPosSession _posSession;
    private readonly ILogger<SplitShiftService> _logger;
    private readonly IIdempotencyStore? _idempotency;
    private readonly ISyncNodeInfo? _node;
    private readonly IBranchRepository? _branches;

    public SplitShiftService(
        IUnitOfWork uow,
        ICashSessionRepository sessions,
        ICashSessionSplitRepository split,
        IReportingRepository reporting,
        IClock clock,
        IPosSession posSession,
        ILogger<SplitShiftService> logger,
        IReportSettingsRepository? settings = null,
        IIdempotencyStore? idempotency = null,
        ISyncNodeInfo? node = null,
        IBranchRepository? branches = null)
    {
        _uow = uow;
        _sessions = sessions;
        _split = split;
        _reporting = reporting;
        _settings = settings;
        _clock = clock;
        _posSession = posSession;
        _logger = logger;
        _idempotency = idempotency;
        _node = node;
        _branches = branches;
    }

    public async Task<Result<SplitPreviewDto>> PreviewAsync(Guid sessionId, IReadOnlyList<DateTime>? cuts, CancellationToken ct = default)
    {
        // The split is applied inside this transaction and then discarded by the rollback in
        // finally, so the preview uses the same code path as a real split.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var session = await _sessions.LockOpenForUpdateAsync(sessionId, ct).ConfigureAwait(false);
            if (session is null) return Result.Failure<SplitPreviewDto>(Error.NotFound($"Vardiya {sessionId}"));
            if (await CheckNodeAsync(session, ct).ConfigureAwait(false) is { } nodeError) return Result.Failure<SplitPreviewDto>(nodeError);
            var now = _clock.UtcNow;
            string source;
            IReadOnlyList<DateTime> finalCuts;

            // A null cuts list asks for suggested cuts, while an empty list is accepted
            // (allowEmpty) and means no split at all.
            if (cuts is null)
            {
                (source, finalCuts) = await SuggestAsync(session, now, ct).ConfigureAwait(false);
            }
            else
            {
                var validated = ValidateCuts(session, cuts, now, allowEmpty: true);
                if (validated.IsFailure) return Result.Failure<SplitPreviewDto>(validated.Error!);
                finalCuts = validated.Value!;
                source = AutoSourceManual;
            }

            List<SplitSegmentDto> segments;
            // With no cuts, the preview is one segment spanning the whole session, carrying its
            // current counted cash and assumed flag unchanged.
            if (finalCuts.Count == 0)
            {
                var agg = await _reporting.GetShiftAggregateAsync(session.Id, ct).ConfigureAwait(false);
                segments = [ToDto(0, session.OpenedAtUtc, session.ClosedAtUtc, agg, session.OpeningCash,
                    agg.ExpectedCash(session.OpeningCash), session.ClosingCashCounted, session.CountAssumed)];
            }
            else
            {
                var outcome = await ApplyAsync(session, finalCuts, now, requestId: null, ct).ConfigureAwait(false);
                segments = outcome.Segments;
            }

            return Result.Success(new SplitPreviewDto(session.Id, source, finalCuts, segments));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vardiya bölme önizlemesi hatası: {SessionId}", sessionId);
            return Result.Failure<SplitPreviewDto>(Error.UnexpectedGeneric());
        }
        finally
        {
            // Uses CancellationToken.None so the rollback still runs when the caller's token has
            // already been cancelled.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    public async Task<Result<IReadOnlyList<Guid>>> SplitAsync(Guid sessionId, IReadOnlyList<DateTime> cuts, Guid? requestId, CancellationToken ct = default)
    {
        // A null requestId is allowed and skips idempotency; only an explicit empty Guid is
        // rejected.
        if (requestId == Guid.Empty) return Result.Failure<IReadOnlyList<Guid>>(Error.Validation("İşlem kimliği boş olamaz."));
        if (cuts is null || cuts.Count == 0) return Result.Failure<IReadOnlyList<Guid>>(Error.Validation("En az bir kesim anı girin."));
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        List<DateTime> normalized;
        string? payloadHash;
        try
        {
            var session = await _sessions.LockOpenForUpdateAsync(sessionId, ct).ConfigureAwait(false);
            if (session is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<IReadOnlyList<Guid>>(Error.NotFound($"Vardiya {sessionId}"));
            }
            if (await CheckNodeAsync(session, ct).ConfigureAwait(false) is { } guard)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<IReadOnlyList<Guid>>(guard);
            }
            normalized = Normalize(cuts);
            // The hash covers the session id and the microsecond-truncated ticks, so cut lists
            // differing only below a microsecond or in Local versus UTC form hash the same.
            payloadHash = requestId is not null && _idempotency is not null
                ? IdempotencyHasher.Compute(new { session = sessionId, cuts = normalized.Select(c => c.Ticks).ToArray() })
                : null;
            if (requestId is { } rid && _idempotency is not null)
            {
                var existing = await _idempotency.TryGetAsync(Operation, rid, ct).ConfigureAwait(false);
                if (existing is not null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    // A matching hash replays the earlier result: SegmentIds rebuilds the same ids
                    // ApplyAsync derived from this requestId, without touching the database again.
                    return existing.PayloadHash == payloadHash
                        ? Result.Success<IReadOnlyList<Guid>>(SegmentIds(sessionId, rid, normalized.Count))
                        : Result.Failure<IReadOnlyList<Guid>>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                }
            }
            var now = _clock.UtcNow;
            var validated = ValidateCuts(session, normalized, now, allowEmpty: false);
            if (validated.IsFailure)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<IReadOnlyList<Guid>>(validated.Error!);
            }

            // ApplyAsync gets the requestId so new segment ids are derived from it rather than
            // random, which makes replay possible.
            var outcome = await ApplyAsync(session, validated.Value!, now, requestId, ct).ConfigureAwait(false);
            if (requestId is { } reqId && _idempotency is not null)
                await _idempotency.RecordAsync(Operation, reqId, payloadHash!, sessionId, ct, _posSession.UserId).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // Logs the actor, session, cuts in round-trip "o" format and the resulting session
            // ids.
            _logger.LogWarning("Vardiya bölündü: Aktör={UserId}, Vardiya={SessionId}, Kesimler={Cuts}, Parçalar={Segments}",
                _posSession.UserId, sessionId, string.Join(",", validated.Value!.Select(c => c.ToString("o", CultureInfo.InvariantCulture))), string.Join(",", outcome.SessionIds));
            return Result.Success<IReadOnlyList<Guid>>(outcome.SessionIds);
        }
        catch (Exception ex) when (ex is DbException { SqlState: "23505" } db && requestId is not null && _idempotency is not null && IdempotencyConstraint.IsViolation(db))
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // The failed transaction is rolled back and a fresh one opened, because the lookup
            // below needs a usable transaction.
            await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            try
            {
                // The hash is recomputed here because normalized and payloadHash may not have been
                // assigned before the exception.
                normalized = Normalize(cuts);
                payloadHash = IdempotencyHasher.Compute(new { session = sessionId, cuts = normalized.Select(c => c.Ticks).ToArray() });
                var existing = await _idempotency!.TryGetAsync(Operation, requestId.Value, CancellationToken.None).ConfigureAwait(false);
                // Same hash returns the derived ids; a different hash is a conflict; no record
                // found yields an unexpected error.
                return existing is not null && existing.PayloadHash == payloadHash
                    ? Result.Success<IReadOnlyList<Guid>>(SegmentIds(sessionId, requestId.Value, normalized.Count))
                    : existing is not null
                        ? Result.Failure<IReadOnlyList<Guid>>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"))
                        : Result.Failure<IReadOnlyList<Guid>>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }
            finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Vardiya bölünürken hata: {SessionId}", sessionId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<IReadOnlyList<Guid>>(Error.UnexpectedGeneric());
        }
    }

    /// <summary>
    /// Mutates the tracked session and the repository within the caller's transaction; the caller
    /// alone decides whether it commits. Cuts must already be validated: strictly increasing and
    /// inside the session.
    /// </summary>
    private async Task<Outcome> ApplyAsync(CashSession session, IReadOnlyList<DateTime> cuts, DateTime now, Guid? requestId, CancellationToken ct)
    {
        var actor = _posSession.UserId;
        var n = cuts.Count;

        // The original closing state is captured before segment 0 is overwritten, because the last
        // segment inherits it.
        var origOpeningCash = session.OpeningCash;
        var origClosed = session.ClosedAtUtc;
        var origCounted = session.ClosingCashCounted;
        var origNote = session.Note;
        var origAuto = session.AutoClosed;
        var origCountedLater = session.CountedLaterAtUtc;
        var origAssumed = session.CountAssumed;
        var origUpdatedBy = session.UpdatedBy;

        var segs = new List<CashSession>(n + 1) { session };

        // Segment 0 keeps the original id and opening time but now ends at the first cut, with
        // counts, expected and variance cleared until recomputed below.
        session.ClosedAtUtc = cuts[0];
        session.ClosingCashCounted = null;
        session.ExpectedCash = null;
        session.Variance = null;
        session.AutoClosed = true;
        session.CountedLaterAtUtc = null;
        session.CountAssumed = false;
        // The original note is kept in front of the split note only for a session that was still
        // open; for a closed session that note moves to the last segment.
        session.Note = origClosed is null && !string.IsNullOrWhiteSpace(origNote)
            ? origNote + " " + SplitNote
            : SplitNote;
        session.UpdatedBy = actor;
        await _split.UpdateSegmentAsync(session, ct).ConfigureAwait(false);

        for (var k = 1; k <= n; k++)
        {
            var isLast = k == n;
            // Segment k opens at cuts[k-1]; with cuts [c1, c2], segments are [open, c1], [c1, c2]
            // and [c2, original close or still open].
            var seg = new CashSession
            {
                Id = SegmentId(session.Id, requestId, k),
                BranchId = session.BranchId,
                CashierId = session.CashierId,
                TerminalId = session.TerminalId,
                Currency = session.Currency,
                OpenedAtUtc = cuts[k - 1],
                CreatedBy = actor,
                UpdatedBy = actor,
            };
            if (!isLast)
            {
                seg.ClosedAtUtc = cuts[k];
                seg.AutoClosed = true;
                seg.Note = SplitNote;
            }
            else if (origClosed is not null)
            {
                seg.ClosedAtUtc = origClosed;
                seg.ClosingCashCounted = origCounted;
                seg.AutoClosed = origAuto;
                seg.CountedLaterAtUtc = origCountedLater;
                seg.CountAssumed = origAssumed;
                seg.Note = origNote;
                seg.UpdatedBy = origUpdatedBy ?? actor;
            }
            await _split.InsertSegmentAsync(seg, ct).ConfigureAwait(false);
            // Moves the session's records between this segment's start and its end (null for the
            // last, meaning no upper bound) onto the new segment.
            await _split.MoveRecordsAsync(session.Id, seg.Id, cuts[k - 1], isLast ? null : cuts[k], now, ct).ConfigureAwait(false);
            segs.Add(seg);
        }

        // Second pass, after all records are moved, so each aggregate reflects the final
        // assignment. Opening cash chains: if segment 0 opens with 100 and its expected cash is
        // 250, segment 1 opens with 250.
        var segments = new List<SplitSegmentDto>(n + 1);
        var opening = origOpeningCash;
        for (var k = 0; k <= n; k++)
        {
            var seg = segs[k];
            seg.OpeningCash = opening;
            var agg = await _reporting.GetShiftAggregateAsync(seg.Id, ct).ConfigureAwait(false);
            var expected = agg.ExpectedCash(opening);
            // Only closed segments store expected cash and variance; variance needs a counted
            // amount, e.g. counted 240 against expected 250 gives -10.
            if (seg.ClosedAtUtc is not null)
            {
                seg.ExpectedCash = expected;
                seg.Variance = seg.ClosingCashCounted is { } counted ? counted - expected : null;
            }
            else
            {
                seg.ExpectedCash = null;
                seg.Variance = null;
            }
            await _split.UpdateSegmentAsync(seg, ct).ConfigureAwait(false);
            // The DTO gets the computed expected value even for an open segment, although the
            // stored entity holds null.
            segments.Add(ToDto(k, seg.OpenedAtUtc, seg.ClosedAtUtc, agg, opening, expected, seg.ClosingCashCounted, seg.CountAssumed));
            opening = expected;
        }

        return new Outcome(segs.Select(s => s.Id).ToList(), segments);
    }

    /// <summary>
    /// The other amount folds credit into it, and net cash movement is cash in minus cash out minus
    /// cash refunds. Utc only relabels the kind and does not convert the time.
    /// </summary>
    private static SplitSegmentDto ToDto(int index, DateTime start, DateTime? end, ShiftAggregate agg, decimal opening, decimal expected, decimal? counted, bool assumed = false)
        => new(index, Utc(start), end is { } e ? Utc(e) : null,
            agg.SalesCount, agg.CashAmount, agg.CardAmount, agg.OtherAmount + agg.CreditAmount,
            agg.CashInAmount - agg.CashOutAmount - agg.CashRefundAmount, opening, expected, counted, assumed);

    /// <summary>
    /// Tries Z-number changes first, then business-day starts, and otherwise returns no cuts; the
    /// end bound is the close time or now for an open session.
    /// </summary>
    private async Task<(string Source, IReadOnlyList<DateTime> Cuts)> SuggestAsync(CashSession session, DateTime now, CancellationToken ct)
    {
        var end = session.ClosedAtUtc ?? now;
        var payments = await _split.ListZPaymentsAsync(session.Id, ct).ConfigureAwait(false);
        var zCuts = new List<DateTime>();
        long? prev = null;
        foreach (var p in payments)
        {
            // Leading zeros are stripped and PadLeft restores a single 0, so "000" parses as 0 and
            // "0042" as 42; NumberStyles.None skips entries containing signs or separators.
            if (!long.TryParse(p.ZNo.Trim().TrimStart('0').PadLeft(1, '0'), NumberStyles.None, CultureInfo.InvariantCulture, out var n)) continue;
            // A cut is placed at a payment whose Z number is higher than the previous parsed one,
            // kept only if strictly inside the session and later than the last cut.
            if (prev is { } last && n > last)
            {
                var t = Normalize(p.ReceivedAtUtc);
                if (t > session.OpenedAtUtc && t < end && (zCuts.Count == 0 || t > zCuts[^1])) zCuts.Add(t);
            }
            prev = n;
        }
        if (zCuts.Count > 0) return (AutoSourceZNo, zCuts.Take(MaxCuts).ToList());

        // Business-day start offset in minutes for the branch, defaulting to 0 when no settings
        // repository or settings exist.
        var startMinutes = _settings is not null
            ? (await _settings.GetEffectiveAsync(session.BranchId, ct).ConfigureAwait(false))?.BusinessDayStartMinutes ?? 0
            : 0;
        if (PeriodResolver.FindTimeZone(null) is { IsSuccess: true } tz)
        {
            var bds = new List<DateTime>();
            // Starts from the business day after the one the session opened in, since the opening
            // day's start cannot fall after the opening.
            var day = PeriodResolver.BusinessDateOf(session.OpenedAtUtc, tz.Value!, startMinutes).AddDays(1);
            // The 400-iteration guard bounds the loop; it also ends at MaxCuts cuts or at the
            // first boundary at or past the end.
            for (var guard = 0; guard < 400 && bds.Count < MaxCuts; guard++, day = day.AddDays(1))
            {
                var cut = Normalize(PeriodResolver.BusinessDayStartUtc(day, tz.Value!, startMinutes));
                if (cut >= end) break;
                if (cut > session.OpenedAtUtc && (bds.Count == 0 || cut > bds[^1])) bds.Add(cut);
            }
            if (bds.Count > 0) return (AutoSourceBusinessDay, bds);
        }
        return (AutoSourceNone, Array.Empty<DateTime>());
    }

    private Result<IReadOnlyList<DateTime>> ValidateCuts(CashSession session, IReadOnlyList<DateTime> cuts, DateTime now, bool allowEmpty)
    {
        // Count checks run before normalization; an empty list is either an accepted no-op or a
        // validation failure depending on allowEmpty.
        if (cuts.Count == 0)
            return allowEmpty ? Result.Success<IReadOnlyList<DateTime>>(Array.Empty<DateTime>()) : Result.Failure<IReadOnlyList<DateTime>>(Error.Validation("En az bir kesim anı girin."));
        if (cuts.Count > MaxCuts) return Result.Failure<IReadOnlyList<DateTime>>(Error.Validation($"En fazla {MaxCuts} kesim yapılabilir."));
        var normalized = Normalize(cuts);
        var end = session.ClosedAtUtc ?? now;
        for (var i = 0; i < normalized.Count; i++)
        {
            // Bounds are exclusive: a cut equal to the opening time or to the end (close, or now
            // if open) would create an empty segment and is rejected.
            if (normalized[i] <= session.OpenedAtUtc || normalized[i] >= end)
                return Result.Failure<IReadOnlyList<DateTime>>(Error.Validation("Kesim anları vardiyanın açılış ve kapanış (açıksa şimdi) zamanları arasında olmalıdır."));
            if (i > 0 && normalized[i] <= normalized[i - 1])
                return Result.Failure<IReadOnlyList<DateTime>>(Error.Validation("Kesim anları artan sırada ve birbirinden farklı olmalıdır."));
        }
        // Returns the normalized list, so callers continue with UTC, microsecond-truncated values.
        return Result.Success<IReadOnlyList<DateTime>>(normalized);
    }

    private static List<DateTime> Normalize(IReadOnlyList<DateTime> cuts)
        => cuts.Select(Normalize).ToList();

    private static DateTime Normalize(DateTime d)
    {
        // Local times are converted to UTC; Unspecified and UTC values are taken as already UTC.
        var utc = d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;
        // Drops sub-microsecond ticks: with 10 ticks per microsecond, a tick count ending in 37
        // becomes one ending in 30.
        return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMicrosecond, DateTimeKind.Utc);
    }

    private static DateTime Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);

    /// <summary>
    /// With a request id, the id is deterministic per (request, index); without one it is random,
    /// as in a preview.
    /// </summary>
    private static Guid SegmentId(Guid sessionId, Guid? requestId, int index)
        => requestId is { } r ? DeriveId(r, index) : Guid.NewGuid();

    /// <summary>
    /// Rebuilds the id list that a split with this request and cut count returned: the original
    /// session id followed by derived ids for indexes 1 to cutCount.
    /// </summary>
    private static List<Guid> SegmentIds(Guid sessionId, Guid requestId, int cutCount)
    {
        var ids = new List<Guid>(cutCount + 1) { sessionId };
        for (var k = 1; k <= cutCount; k++) ids.Add(DeriveId(requestId, k));
        return ids;
    }

    private static Guid DeriveId(Guid requestId, int index)
    {
        // 16 Guid bytes plus 4 index bytes are hashed with SHA-256, and the first 16 bytes of the
        // digest form the id.
        Span<byte> bytes = stackalloc byte[20];
        requestId.TryWriteBytes(bytes);
        BitConverter.TryWriteBytes(bytes[16..], index);
        return new Guid(SHA256.HashData(bytes).AsSpan(0, 16));
    }

    /// <summary>
    /// On a hub node with a branch repository, only sessions of the default branch may be split;
    /// any other branch, or a missing default branch, yields a conflict. Without a node or branch
    /// repository, no check is made.
    /// </summary>
    private async Task<Error?> CheckNodeAsync(CashSession session, CancellationToken ct)
    {
        if (_node?.Role == SyncNodeRole.Hub && _branches is not null)
        {
            var defaultBranch = await _branches.GetDefaultAsync(ct).ConfigureAwait(false);
            if (defaultBranch is null || session.BranchId != defaultBranch.Id)
            {
                return Error.Conflict("Şube vardiyası şubede bölünür.");
            }
        }

        return null;
    }

    /// <summary>
    /// Session ids in segment order (original first) together with the per-segment figures built in
    /// ApplyAsync.
    /// </summary>
    private sealed record Outcome(List<Guid> SessionIds, List<SplitSegmentDto> Segments);
}
