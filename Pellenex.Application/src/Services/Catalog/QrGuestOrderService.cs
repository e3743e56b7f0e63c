/*
 * Runs guest ordering from a table QR code: opening a guest session from a printed token or a
 * relayed digest, reporting the session's requests and the table's current sale, and accepting new
 * order requests. Every public method wraps its work in one read-committed transaction on the
 * shared unit of work and ends it on every path, with a commit, a rollback, or a rollback before
 * rethrowing. Sessions are looked up by the hash of their secret; ResolveSessionAsync re-checks
 * each one, closes it when it has timed out or its visit is no longer open, and touches it when it
 * is still live. Submissions pass, in order, the idempotency check, shape validation, the
 * published menu, option-group rules and three rate limits before a Pending request is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Options;

namespace Pellenex.Application.Services.Catalog;

public sealed class QrGuestOrderService
{
    /// <summary>
    /// Shared transaction handle; each public method calls BeginAsync on it first, so a method must
    /// not return without committing or rolling back.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IQrMenuTokenRepository _tokens;
    private readonly IQrOrderRepository _orders;
    private readonly ITableVisitRepository _visits;
    private readonly ITableRepository _tables;
    private readonly IMenuPublicationRepository _publications;
    private readonly IProductAvailabilityRepository _availability;
    private readonly ISaleItemRepository _saleItems;
    /// <summary>
    /// Limits for sessions, lines, quantities, notes and rate windows, read once from the options
    /// at construction.
    /// </summary>
    private readonly GuestOrderingOptions _options;
    private readonly IClock _clock;

    public QrGuestOrderService(
        IUnitOfWork uow,
        IQrMenuTokenRepository tokens,
        IQrOrderRepository orders,
        ITableVisitRepository visits,
        ITableRepository tables,
        IMenuPublicationRepository publications,
        IProductAvailabilityRepository availability,
        ISaleItemRepository saleItems,
        IOptions<GuestOrderingOptions> options,
        IClock clock)
    {
        _uow = uow;
        _tokens = tokens;
        _orders = orders;
        _visits = visits;
        _tables = tables;
        _publications = publications;
        _availability = availability;
        _saleItems = saleItems;
        // Value is read here, so the service keeps the options it saw when it was constructed.
        _options = options.Value;
        _clock = clock;
    }

    public async Task<QrSessionOpenResult> OpenSessionAsync(string token, CancellationToken ct = default)
    {
        // Biçim ön-elemesi DB'ye gitmeden atar; lookup yine tam token üzerinden.
        if (!QrMenuTokenCodec.IsWellFormed(token))
        {
            return new QrSessionOpenResult(QrSessionOpenStatus.InvalidToken,
                "Bu menü bağlantısı geçerli değil. Lütfen garsonunuzdan basılı menüyü isteyin.", null, null, null);
        }

        // The raw token is never used for lookup; only its hash reaches OpenCoreAsync, with no
        // secret override, so a fresh session secret is generated.
        return await OpenCoreAsync(QrMenuTokenCodec.Hash(token), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Relay path: the caller supplies an already-computed token digest plus the session key to
    /// use, so the same key can reopen its own session instead of creating a second one.
    /// </summary>
    public async Task<QrSessionOpenResult> OpenRelaySessionAsync(string tokenDigestHex, string sessionKey, CancellationToken ct = default)
    {
        // The digest must be exactly 64 hex characters and the session key must pass the same
        // format check as a token; otherwise nothing touches the database.
        if (!IsHex64(tokenDigestHex) || !QrMenuTokenCodec.IsWellFormed(sessionKey))
        {
            return new QrSessionOpenResult(QrSessionOpenStatus.InvalidToken,
                "Bu menü bağlantısı geçerli değil. Lütfen garsonunuzdan basılı menüyü isteyin.", null, null, null);
        }

        // The digest is upper-cased before it serves as the lookup hash and in the byte-wise
        // FixedEquals comparison.
        return await OpenCoreAsync(tokenDigestHex.ToUpperInvariant(), sessionKey, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null, or any length other than 64, fails the pattern match before the per-character hex
    /// check runs.
    /// </summary>
    private static bool IsHex64(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <param name="secretOverride">Verilirse oturum bu anahtarla açılır; aynı anahtarla açılmış bir oturum
    /// varsa yeni oturum açılmaz.</param>
    private async Task<QrSessionOpenResult> OpenCoreAsync(string hash, string? secretOverride, CancellationToken ct)
    {
        // One timestamp is taken up front, so the liveness check, session counting and the new
        // expiry all use the same instant.
        var now = _clock.UtcNow;
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var entry = await _tokens.FindActiveByHashAsync(hash, ct).ConfigureAwait(false);
            // FindActiveByHashAsync's result is compared again in constant time against the hash
            // that was asked for; a mismatch is treated exactly like a missing token.
            if (entry is null || !FixedEquals(entry.TokenHash, hash))
            {
                return await RollbackWith(new QrSessionOpenResult(QrSessionOpenStatus.InvalidToken,
                    "Bu menü bağlantısı geçerli değil. Lütfen garsonunuzdan basılı menüyü isteyin.", null, null, null)).ConfigureAwait(false);
            }

            // A token with no table can show the menu but cannot open an ordering session.
            if (entry.TableId is not { } tableId)
            {
                return await RollbackWith(new QrSessionOpenResult(QrSessionOpenStatus.NotTableToken,
                    "Bu QR kodu yalnız menü içindir. Sipariş için garsonunuzu çağırın.", null, null, null)).ConfigureAwait(false);
            }

            // Aynı anahtarla açılmış oturum canlıysa ve aynı QR'a aitse o oturum döner; değilse süresi dolmuş sayılır.
            if (secretOverride is not null)
            {
                // The lookup includes closed sessions. If any session already exists under this
                // key, the method returns without inserting, whatever that session's state.
                var previous = await _orders.FindSessionByHashAnyAsync(QrMenuTokenCodec.Hash(secretOverride), ct).ConfigureAwait(false);
                if (previous is not null)
                {
                    // A session is reused only if it is not closed, came from this same token, and
                    // expires strictly after now; an expiry equal to now counts as expired.
                    var alive = previous.ClosedAtUtc is null && previous.TokenId == entry.Id && previous.ExpiresAtUtc > now;
                    var previousLabel = alive ? await TableLabelAsync(tableId, ct).ConfigureAwait(false) : null;
                    // The reuse path writes nothing, so the transaction is rolled back rather than
                    // committed.
                    await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                    return alive
                        ? new QrSessionOpenResult(QrSessionOpenStatus.Opened, "Oturum açıldı.",
                            secretOverride, previous.ExpiresAtUtc, previousLabel)
                        : new QrSessionOpenResult(QrSessionOpenStatus.InvalidToken, "Oturumunuzun süresi doldu. Sipariş istemek için yeniden başlatın.",
                            null, null, null);
                }
            }

            // Sıra: üyelik → visit satır kilidi.
            var membership = await _visits.FindActiveMembershipAsync(tableId, ct).ConfigureAwait(false);
            // The table's active visit must belong to the token's branch; a visit elsewhere is
            // reported as the table not being open.
            if (membership is null || membership.BranchId != entry.BranchId)
            {
                return await RollbackWith(new QrSessionOpenResult(QrSessionOpenStatus.TableNotOpen,
                    "Garsonunuz masanızı açtığında buradan sipariş isteyebilirsiniz.", null, null, null)).ConfigureAwait(false);
            }

            // The visit row is locked only after the membership read. Reading the membership again
            // under the lock catches a visit that was closed or replaced in between.
            var lockedVisit = await _visits.LockForUpdateAsync(membership.VisitId, ct).ConfigureAwait(false);
            if (lockedVisit is not { IsOpen: true } || (await _visits.FindActiveMembershipAsync(tableId, ct).ConfigureAwait(false))?.VisitId != lockedVisit.Id)
            {
                return await RollbackWith(new QrSessionOpenResult(QrSessionOpenStatus.TableNotOpen,
                    "Garsonunuz masanızı açtığında buradan sipariş isteyebilirsiniz.", null, null, null)).ConfigureAwait(false);
            }

            // Only sessions the repository still considers active at now and after the idle cutoff
            // count toward the limit. Example: with MaxSessionsPerVisit 5 and five active
            // sessions, a sixth open is refused.
            if (await _orders.CountActiveSessionsByVisitAsync(membership.VisitId, now, IdleCutoff(now), ct).ConfigureAwait(false) >= _options.MaxSessionsPerVisit)
            {
                return await RollbackWith(new QrSessionOpenResult(QrSessionOpenStatus.TooManySessions,
                    "Bu masada çok fazla açık oturum var. Lütfen garsonunuzu çağırın.", null, null, null)).ConfigureAwait(false);
            }

            // Only the hash of the secret is stored; the plain secret is returned to the guest
            // once and is needed for every later call.
            var secret = secretOverride ?? QrMenuTokenCodec.NewToken();
            var session = new QrTableSession
            {
                Id = Guid.NewGuid(),
                BranchId = entry.BranchId,
                TableId = tableId,
                VisitId = membership.VisitId,
                TokenId = entry.Id,
                SecretHash = QrMenuTokenCodec.Hash(secret),
                CreatedAtUtc = now,
                LastSeenAtUtc = now,
                ExpiresAtUtc = now.AddMinutes(_options.SessionMaxMinutes)
            };
            await _orders.InsertSessionAsync(session, ct).ConfigureAwait(false);

            // The label is read before commit, so it comes from the same transaction as the
            // insert.
            var label = await TableLabelAsync(tableId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            return new QrSessionOpenResult(QrSessionOpenStatus.Opened, "Oturum açıldı.",
                secret, session.ExpiresAtUtc, label);
        }
        catch
        {
            // CancellationToken.None makes sure the rollback still runs when the caller's token is
            // what caused the failure.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task<Result<QrGuestStatus>> GetStatusAsync(string secret, CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // No visit lock is taken here because status only reads; the session row is still
            // locked and touched.
            var session = await ResolveSessionAsync(secret, false, ct).ConfigureAwait(false);
            if (session is null)
            {
                // Commit rather than rollback: ResolveSessionAsync may have just closed the
                // session, and that close has to persist.
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Failure<QrGuestStatus>(new Error("session_expired", "Oturumunuzun süresi doldu. Sipariş istemek için yeniden başlatın."));
            }

            var now = _clock.UtcNow;
            // Pending requests are expired first, so the list below reflects their current status
            // within this transaction.
            await QrOrderExpiry.ExpirePendingAsync(_orders, _options, now, ct).ConfigureAwait(false);

            var requests = await _orders.ListBySessionAsync(session.Id, ct).ConfigureAwait(false);
            var tableOrder = await TableOrderAsync(session, ct).ConfigureAwait(false);
            var label = await TableLabelAsync(session.TableId, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new QrGuestStatus(label, session.ExpiresAtUtc,
                requests.Select(ToGuestView).ToList(), tableOrder));
        }
        catch
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Accepts one order request. A repeated RequestId with the same basket returns the stored
    /// request instead of creating a duplicate.
    /// </summary>
    public async Task<Result<QrGuestRequestView>> SubmitAsync(string secret, QrOrderSubmitInput input, CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Oturum önce visit kilitlenip sonra session satırı kilitlenerek çözülür.
            var session = await ResolveSessionAsync(secret, true, ct).ConfigureAwait(false);
            if (session is null)
            {
                // Committed for the same reason as in GetStatusAsync: a session closed during
                // resolution must stay closed.
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Failure<QrGuestRequestView>(new Error("session_expired", "Oturumunuzun süresi doldu. Sipariş istemek için yeniden başlatın."));
            }

            // An empty RequestId is rejected because the idempotency lookup below is keyed on it.
            if (input.RequestId == Guid.Empty)
            {
                return await Fail<QrGuestRequestView>("unprocessable", "İstek kimliği eksik.", true).ConfigureAwait(false);
            }

            var now = _clock.UtcNow;
            // Runs before the idempotency lookup and the pending counts below, so they see its
            // changes.
            await QrOrderExpiry.ExpirePendingAsync(_orders, _options, now, ct).ConfigureAwait(false);

            // The hash is computed before shape validation; ComputePayloadHash tolerates null
            // lines and options.
            var payloadHash = ComputePayloadHash(input.Lines);
            var existing = await _orders.FindBySessionRequestIdAsync(session.Id, input.RequestId, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                // A stored request without a PayloadHash is returned as a replay. Only a differing
                // hash is reported as a conflict, and the first request is kept unchanged.
                if (existing.PayloadHash is { } hash && !string.Equals(hash, payloadHash, StringComparison.Ordinal))
                {
                    return await Fail<QrGuestRequestView>("conflict",
                        "Bu istek kimliği daha önce farklı bir sepetle kullanıldı. İlk isteğiniz korunuyor; sepetinizi kontrol edip yeniden gönderin.", true).ConfigureAwait(false);
                }

                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Result.Success(ToGuestView(existing));
            }

            var shapeError = ValidateShape(input.Lines);
            if (shapeError is not null)
            {
                return await Fail<QrGuestRequestView>("unprocessable", shapeError, true).ConfigureAwait(false);
            }

            // Products, options and group rules are checked against the latest publication for the
            // branch, not against live catalog data.
            var publication = await _publications.GetLatestAsync(session.BranchId, ct).ConfigureAwait(false);
            if (publication is null)
            {
                return await Fail<QrGuestRequestView>("not_published", "Menü güncelleniyor, lütfen basılı menüyü isteyin.", true).ConfigureAwait(false);
            }

            // Product ids with an active availability record at now; BuildLines rejects any line
            // for one of them.
            var unavailable = (await _availability.ListActiveByBranchAsync(session.BranchId, now, ct).ConfigureAwait(false))
                .Select(x => x.ProductId).ToHashSet();
            var menu = PublishedMenuIndex.Parse(publication.ContentJson);
            var lines = BuildLines(menu, unavailable, input.Lines);
            // BuildLines stops at the first invalid line, so no part of the basket is stored.
            if (lines.IsFailure)
            {
                return await Fail<QrGuestRequestView>("unprocessable", lines.Error.Message, true).ConfigureAwait(false);
            }

            // Three rate limits are checked in order: pending requests in this session, requests
            // in this session within the time window, and pending requests across the whole visit.
            if (await _orders.CountPendingBySessionAsync(session.Id, ct).ConfigureAwait(false) >= _options.MaxPendingPerSession)
            {
                return await Fail<QrGuestRequestView>("rate_limited",
                    $"Garsonunuz önceki isteklerinizi yanıtlayana kadar bekleyin (en fazla {_options.MaxPendingPerSession} bekleyen istek).", true).ConfigureAwait(false);
            }

            // Example: with WindowMinutes 10 and MaxRequestsPerWindow 3, a fourth request counted
            // since now minus 10 minutes is refused.
            if (await _orders.CountBySessionSinceAsync(session.Id, now.AddMinutes(-_options.WindowMinutes), ct).ConfigureAwait(false) >= _options.MaxRequestsPerWindow)
            {
                return await Fail<QrGuestRequestView>("rate_limited",
                    $"{_options.WindowMinutes} dakikada en fazla {_options.MaxRequestsPerWindow} istek gönderebilirsiniz. Lütfen biraz sonra tekrar deneyin.", true).ConfigureAwait(false);
            }

            if (await _orders.CountPendingByVisitAsync(session.VisitId, ct).ConfigureAwait(false) >= _options.MaxPendingPerVisit)
            {
                return await Fail<QrGuestRequestView>("rate_limited",
                    "Bu masada onay bekleyen çok fazla istek var. Lütfen garsonunuzu çağırın.", true).ConfigureAwait(false);
            }

            // Lines are stored as the validated snapshot, with names taken from the menu, so later
            // menu changes do not alter what this request shows.
            var request = new QrOrderRequest
            {
                Id = Guid.NewGuid(),
                BranchId = session.BranchId,
                SessionId = session.Id,
                TableId = session.TableId,
                VisitId = session.VisitId,
                RequestId = input.RequestId,
                LinesJson = QrStoredLine.Serialize(lines.Value),
                PayloadHash = payloadHash,
                Status = "Pending",
                CreatedAtUtc = now
            };
            await _orders.InsertRequestAsync(request, ct).ConfigureAwait(false);

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            // The view comes from the object just inserted, so ToGuestView applies the same status
            // mapping as on replay.
            return Result.Success(ToGuestView(request));
        }
        catch
        {
            // Any exception rolls back the touch, expiry and insert together, then is rethrown.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Oturumu satır kilidiyle çözer; lockVisit verilirse önce visit kilitlenir.</summary>
    internal async Task<QrTableSession?> ResolveSessionAsync(string? secret, bool lockVisit, CancellationToken ct)
    {
        // A malformed or null secret returns null without any database access.
        if (!QrMenuTokenCodec.IsWellFormed(secret))
        {
            return null;
        }

        var hash = QrMenuTokenCodec.Hash(secret!);
        if (lockVisit)
        {
            // An unlocked read finds the session's visit, so the visit can be locked before the
            // session row. This keeps the visit-then-session lock order used by SubmitAsync.
            var peek = await _orders.FindOpenSessionByHashAsync(hash, ct).ConfigureAwait(false);
            if (peek is null)
            {
                return null;
            }

            await _visits.LockForUpdateAsync(peek.VisitId, ct).ConfigureAwait(false);
        }

        var session = await _orders.FindOpenSessionByHashForUpdateAsync(hash, ct).ConfigureAwait(false);
        // The locked row is matched again in constant time against the computed hash; any mismatch
        // is treated as no session.
        if (session is null || !FixedEquals(session.SecretHash, hash))
        {
            return null;
        }

        var now = _clock.UtcNow;
        // A timed-out session is closed without checking the visit.
        var timedOut = QrOrderExpiry.IsSessionTimedOut(_options, session, now);
        var stillOpen = !timedOut;
        if (stillOpen)
        {
            var visit = await _visits.GetByIdAsync(session.VisitId, ct).ConfigureAwait(false);
            var membership = await _visits.FindActiveMembershipAsync(session.TableId, ct).ConfigureAwait(false);
            // The session stays usable only while its visit is open and is still the table's
            // active visit; a reseated or closed table ends it.
            stillOpen = visit is { IsOpen: true } && membership?.VisitId == session.VisitId;
        }

        if (!stillOpen)
        {
            // The close is written inside the caller's transaction, which is why callers commit
            // even when null is returned.
            await _orders.CloseSessionAsync(session.Id, now, ct).ConfigureAwait(false);
            return null;
        }

        // Extends activity in the store and on the returned object, so the caller sees the same
        // LastSeenAtUtc that was written.
        await _orders.TouchSessionAsync(session.Id, now, ct).ConfigureAwait(false);
        session.LastSeenAtUtc = now;
        return session;
    }

    private DateTime IdleCutoff(DateTime now) => QrOrderExpiry.SessionIdleCutoff(_options, now);

    /// <summary>
    /// Canonical form of a basket for idempotency. Option ids are sorted and notes trimmed, with
    /// blank notes made null, but line order and quantity are kept. Example: options [B, A] with
    /// note " no ice " hash the same as [A, B] with "no ice"; swapping two lines does not.
    /// </summary>
    internal static string ComputePayloadHash(IReadOnlyList<QrOrderLineInput> lines) =>
        IdempotencyHasher.Compute(new
        {
            Lines = (lines ?? Array.Empty<QrOrderLineInput>()).Select(l => new
            {
                l.ProductId,
                OptionIds = (l.OptionIds ?? Array.Empty<Guid>()).OrderBy(x => x).ToList(),
                Quantity = l.Quantity,
                Note = string.IsNullOrWhiteSpace(l.Note) ? null : l.Note.Trim()
            }).ToList()
        });

    /// <summary>
    /// Returns the first rule a basket breaks as a guest-facing message, or null when the shape is
    /// acceptable. Menu contents are not checked here.
    /// </summary>
    private string? ValidateShape(IReadOnlyList<QrOrderLineInput> lines)
    {
        if (lines is null || lines.Count == 0)
        {
            return "Sepetiniz boş.";
        }

        if (lines.Count > _options.MaxLines)
        {
            return $"Bir istekte en fazla {_options.MaxLines} satır olabilir.";
        }

        if (lines.Any(l => l.Quantity < 1 || l.Quantity > _options.MaxQuantity))
        {
            return $"Adet 1 ile {_options.MaxQuantity} arasında olmalıdır.";
        }

        // Length is measured after trimming, the same form in which the note is hashed and stored.
        if (lines.Any(l => (l.Note?.Trim().Length ?? 0) > _options.MaxNoteLength))
        {
            return $"Not en fazla {_options.MaxNoteLength} karakter olabilir.";
        }

        // More than 20 option ids on a single line is rejected before any menu lookup.
        if (lines.Any(l => (l.OptionIds?.Count ?? 0) > 20))
        {
            return "Çok fazla seçenek seçildi.";
        }

        return null;
    }

    /// <summary>
    /// Turns validated input into stored lines against the published menu, failing on the first
    /// product or option problem.
    /// </summary>
    private static Result<IReadOnlyList<QrStoredLine>> BuildLines(
        PublishedMenuIndex menu, IReadOnlySet<Guid> unavailable, IReadOnlyList<QrOrderLineInput> lines)
    {
        var stored = new List<QrStoredLine>(lines.Count);
        foreach (var input in lines)
        {
            if (!menu.TryGet(input.ProductId, out var product))
            {
                return Result.Failure<IReadOnlyList<QrStoredLine>>(Error.Validation("Seçilen ürün menüde yok. Menüyü yenileyin."));
            }

            if (unavailable.Contains(product.Id))
            {
                return Result.Failure<IReadOnlyList<QrStoredLine>>(Error.Validation($"{product.Name} şu an yok."));
            }

            var selected = input.OptionIds ?? Array.Empty<Guid>();
            // Duplicate option ids are rejected explicitly; the group counts below use Contains
            // and would otherwise count a repeated id only once.
            if (selected.Distinct().Count() != selected.Count)
            {
                return Result.Failure<IReadOnlyList<QrStoredLine>>(Error.Validation($"{product.Name}: aynı seçenek birden fazla seçilemez."));
            }

            var names = new List<string>(selected.Count);
            foreach (var optionId in selected)
            {
                // Every selected option must appear in some group of this product; options from
                // other products are refused.
                var belongs = product.Groups.SelectMany(g => g.Options).FirstOrDefault(o => o.Id == optionId);
                if (belongs is null)
                {
                    return Result.Failure<IReadOnlyList<QrStoredLine>>(Error.Validation($"{product.Name}: seçilen seçenek bu ürüne ait değil."));
                }
            }

            // Groups with no options are skipped, so their MinSelect is never enforced. Example:
            // MinSelect 1 and MaxSelect 2 fail with zero or with three chosen options.
            foreach (var group in product.Groups.Where(g => g.Options.Count > 0))
            {
                var chosen = group.Options.Where(o => selected.Contains(o.Id)).ToList();
                if (chosen.Count < group.MinSelect)
                {
                    return Result.Failure<IReadOnlyList<QrStoredLine>>(Error.Validation($"{product.Name} · {group.Name}: en az {group.MinSelect} seçim zorunlu."));
                }

                if (chosen.Count > group.MaxSelect)
                {
                    return Result.Failure<IReadOnlyList<QrStoredLine>>(Error.Validation($"{product.Name} · {group.Name}: en fazla {group.MaxSelect} seçim yapılabilir."));
                }

                // Names are collected in menu group and option order, not in the order the guest
                // selected them.
                names.AddRange(chosen.Select(o => o.Name));
            }

            // Ids are re-derived from the menu in the same group order as the names, so the two
            // lists line up.
            var chosenIds = product.Groups.SelectMany(g => g.Options).Where(o => selected.Contains(o.Id)).Select(o => o.Id).ToList();
            var note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note!.Trim();
            stored.Add(new QrStoredLine(product.Id, product.Name, input.Quantity, chosenIds, names, note));
        }

        return Result.Success<IReadOnlyList<QrStoredLine>>(stored);
    }

    /// <summary>
    /// Summarises what is already on the visit's sale for the guest: an empty list when there is no
    /// sale yet, otherwise live items grouped by product name snapshot.
    /// </summary>
    private async Task<IReadOnlyList<QrTableOrderLine>> TableOrderAsync(QrTableSession session, CancellationToken ct)
    {
        var visit = await _visits.GetByIdAsync(session.VisitId, ct).ConfigureAwait(false);
        if (visit?.SaleId is not { } saleId)
        {
            return Array.Empty<QrTableOrderLine>();
        }

        var items = await _saleItems.ListBySaleAsync(saleId, ct).ConfigureAwait(false);
        // Deleted and zero-quantity items are dropped; grouping is case-sensitive, and names are
        // sorted with the current culture.
        return items.Where(i => !i.IsDeleted && i.Quantity > 0)
            .GroupBy(i => i.ProductNameSnapshot, StringComparer.Ordinal)
            .Select(g => new QrTableOrderLine(g.Key, g.Sum(i => i.Quantity) / 1.0000000000000000000000000000m))
            .OrderBy(x => x.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// Prefers the table name, then "Masa " plus the code, and returns null when both are blank or
    /// the table is missing.
    /// </summary>
    private async Task<string?> TableLabelAsync(Guid tableId, CancellationToken ct)
    {
        var table = await _tables.GetByIdAsync(tableId, ct).ConfigureAwait(false);
        if (table is null)
        {
            return null;
        }

        return !string.IsNullOrWhiteSpace(table.Name) ? table.Name : (string.IsNullOrWhiteSpace(table.Code) ? null : "Masa " + table.Code);
    }

    private static QrGuestRequestView ToGuestView(QrOrderRequest r)
    {
        // Onaylanmış ama SaleId'si olmayan istek misafire hâlâ bekliyor olarak gösterilir.
        var status = r.Status is "Accepted" && r.SaleId is null ? "Pending" : r.Status;
        return new QrGuestRequestView(r.RequestId, status, QrOrderTexts.StatusText(status),
            status == "Rejected" ? r.RejectReason : null, r.CreatedAtUtc,
            QrStoredLine.Parse(r.LinesJson!).Select(l => l.ToView()).ToList());
    }

    /// <summary>
    /// Rolls back the open-session transaction and passes the result through, keeping each early
    /// return to one line.
    /// </summary>
    private async Task<QrSessionOpenResult> RollbackWith(QrSessionOpenResult result)
    {
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        return result;
    }

    /// <param name="commit">true ise işlem commit edilir ve tutulan kilitler bırakılır; false ise geri alınır.</param>
    private async Task<Result<T>> Fail<T>(string code, string message, bool commit)
    {
        // Every call in this class passes true, so the failure path still keeps session closes,
        // touches and expiries, and releases the row locks.
        if (commit)
        {
            await _uow.CommitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        else
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }

        return Result.Failure<T>(new Error(code, message));
    }

    /// <summary>
    /// Compares the ASCII bytes in constant time; strings of different lengths simply compare
    /// unequal.
    /// </summary>
    internal static bool FixedEquals(string a, string b) =>
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.ASCII.GetBytes(a),
            System.Text.Encoding.ASCII.GetBytes(b));
}
