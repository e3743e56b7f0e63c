/*
 * Runs reservation and walk-in waitlist commands for the current session's branch. Each public
 * method validates its input before any transaction, then passes a closure to RunReservationAsync
 * or RunWaitlistAsync. Both feed RunAsync, which opens a read-committed unit of work. If the
 * requestId was already recorded, RunAsync replays the stored result; otherwise it runs the
 * closure, records the requestId, reads the row back and commits. Closures lock the target
 * reservation or entry before checking its status, and seating goes through OpenVisitAsync, which
 * refuses occupied tables before inserting the visit and its memberships.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Tables;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Reservations;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Reservations;

/// <summary>
/// Restoran rezervasyonu: oluştur / düzenle / iptal / "Gelmedi" / masaya yerleştir, artı rezervasyonsuz bekleme listesi.
/// Her komut idempotency korumalı bir unit of work içinde çalışır;
/// aynı <c>requestId</c> masa değişikliği çoğaltmadan <b>aynı</b> rezervasyon/bekleyen kaydı döndürür.
/// </summary>
/// <remarks>
/// Rezervasyon bir masa ziyaretine yerleştirildiğinde (<see cref="SeatAsync"/>) ziyaret aktif olur
/// (bkz. <see cref="ReservationStatus.Seated"/>).
/// Çakışma kuralı: seçilen masalarda aynı zaman aralığını tutan başka rezervasyonlar varsa ya da masa dolu ise
/// onay verilmeden çakışma hatası döner; çakışma görülüp onaylandıysa <c>ConflictAcknowledgedBy</c> işaretlenir —
/// hiçbir rezervasyon sessizce bloklanmaz.
/// </remarks>
public sealed class ReservationService
{
    /// <summary>
    /// Shared transaction: RunAsync begins, commits or rolls it back around every command, so all
    /// repository calls made inside a closure run in that one transaction.
    /// </summary>
    private readonly IUnitOfWork uow;
    private readonly IReservationRepository reservations;
    private readonly IWaitlistRepository waitlist;
    private readonly ITableRepository tables;
    private readonly ITableVisitRepository visits;
    private readonly ISaleRepository sales;
    private readonly IUserRepository users;
    /// <summary>
    /// Supplies BranchId and UserId. New rows are stamped with them, and a locked row from another
    /// branch is treated as not found.
    /// </summary>
    private readonly IPosSession session;
    private readonly IClock clock;
    private readonly ILogger<ReservationService> logger;
    /// <summary>
    /// May hold null when no store was injected. RunAsync rejects any call that carries a requestId
    /// in that case, so the store is only touched when a key is present.
    /// </summary>
    private readonly IIdempotencyStore idempotency;

    /// <summary>
    /// Operation names scope idempotency records: a lookup uses both operation and requestId, so
    /// the same requestId under two operations is looked up separately.
    /// </summary>
    public const string CreateOperation = "reservation.create";
    public const string UpdateOperation = "reservation.update";
    public const string CancelOperation = "reservation.cancel";
    public const string NoShowOperation = "reservation.no_show";
    public const string SeatOperation = "reservation.seat";
    public const string EraseOperation = "reservation.erase_pii";
    public const string WaitlistAddOperation = "waitlist.add";
    public const string WaitlistSeatOperation = "waitlist.seat";
    public const string WaitlistRemoveOperation = "waitlist.remove";
    public const string WaitlistEraseOperation = "waitlist.erase_pii";

    /// <summary>
    /// Duration bounds in minutes, checked by Normalize after a missing duration has defaulted to
    /// 90.
    /// </summary>
    public const int MinDurationMinutes = 15;
    public const int MaxDurationMinutes = 720;
    public const int MaxNameLength = 120;
    public const int MaxPhoneLength = 32;
    public const int MaxNoteLength = 500;
    /// <summary>
    /// Limit on distinct table ids per reservation; it is checked after duplicates are removed.
    /// </summary>
    public const int MaxTables = 12;
    /// <summary>
    /// Only CreateAsync applies this limit. For example, at 20:00 UTC a 19:05 start passes and an
    /// 18:55 start is rejected.
    /// </summary>
    public const int PastToleranceMinutes = 60;
    /// <summary>
    /// Shared text for occupied-table conflicts, used by OpenVisitAsync and by RunAsync's
    /// unique-violation handler.
    /// </summary>
    public const string TableOccupiedMessage = "Masa dolu; önce masayı boşaltın ya da başka masa seçin.";

    public ReservationService(
        IUnitOfWork uow,
        IReservationRepository reservations,
        IWaitlistRepository waitlist,
        ITableRepository tables,
        ITableVisitRepository visits,
        ISaleRepository sales,
        IUserRepository users,
        IPosSession session,
        IClock clock,
        ILogger<ReservationService> logger,
        IIdempotencyStore? idempotency = null)
    {
        this.uow = uow;
        this.reservations = reservations;
        this.waitlist = waitlist;
        this.tables = tables;
        this.visits = visits;
        this.sales = sales;
        this.users = users;
        this.session = session;
        this.clock = clock;
        this.logger = logger;
        // A missing store is kept as null through the null-forgiving operator; the guard in
        // RunAsync is what stops it from being used without a value.
        this.idempotency = idempotency!;
    }

    /// <summary>Yeni rezervasyon oluşturur (varsa masa çakışması denetimiyle).</summary>
    public Task<Result<ReservationRow>> CreateAsync(ReservationInput input, Guid? requestId = null, CancellationToken ct = default)
    {
        // Validation happens before the unit of work opens, so bad input never starts a
        // transaction or consults the idempotency store.
        var normalized = Normalize(input);
        if (normalized.IsFailure)
        {
            return Task.FromResult(Result.Failure<ReservationRow>(normalized.Error!));
        }

        var n = normalized.Value!;
        // This check precedes RunAsync, so it also applies to a retried requestId whose start time
        // has since fallen more than 60 minutes into the past.
        if (n.StartsAtUtc < clock.UtcNow.AddMinutes(-PastToleranceMinutes))
        {
            return Task.FromResult(Result.Failure<ReservationRow>(Error.Validation("Geçmiş bir saate rezervasyon oluşturulamaz.")));
        }

        // The whole normalized input, AcknowledgeConflict included, is the idempotency payload. A
        // retry must repeat every field to get a replay rather than a content conflict.
        return RunReservationAsync(CreateOperation, requestId, n, async () =>
        {
            // Checks that each table exists, is active and belongs to this branch before the
            // entity is built. An empty table list succeeds with no tables.
            var loaded = await LoadTablesAsync(n.TableIds, ct).ConfigureAwait(false);
            if (loaded.IsFailure)
            {
                return Result.Failure<Guid>(loaded.Error!);
            }

            // The Id is generated only on a first run; a replay returns the stored ResultId
            // instead, so a retried create never adds a second reservation.
            var reservation = new Reservation
            {
                Id = Guid.NewGuid(),
                BranchId = session.BranchId,
                PartySize = n.PartySize,
                StartsAtUtc = n.StartsAtUtc,
                DurationMinutes = n.DurationMinutes!.Value,
                CustomerName = n.CustomerName,
                CustomerPhone = n.CustomerPhone,
                Note = n.Note,
                Status = ReservationStatus.Booked,
                CreatedBy = session.UserId,
                UpdatedBy = session.UserId,
            };

            // Must run before the insert: it takes the table-slot lock, and it may set the
            // acknowledgement fields on the entity, which InsertAsync then persists.
            var conflicts = await CheckConflictsAsync(reservation, loaded.Value!, n.AcknowledgeConflict, ct).ConfigureAwait(false);
            if (conflicts.IsFailure)
            {
                return Result.Failure<Guid>(conflicts.Error!);
            }

            // The reservation and its table links are written in the same call; the logged table
            // count is the deduplicated list.
            await this.reservations.InsertAsync(reservation, n.TableIds, ct).ConfigureAwait(false);
            logger.LogInformation(
                "{UserId} kullanıcısı {ReservationId} rezervasyonunu oluşturdu ({PartySize} kişi, {Tables} masa).",
                session.UserId, reservation.Id, reservation.PartySize, n.TableIds.Count);
            return Result.Success(reservation.Id);
        }, ct);
    }

    /// <summary>"Bekliyor" rezervasyonu düzenler (zaman/masa/kişi/süre/kişisel alanlar).</summary>
    public Task<Result<ReservationRow>> UpdateAsync(Guid id, ReservationInput input, Guid? requestId = null, CancellationToken ct = default)
    {
        var normalized = Normalize(input);
        if (normalized.IsFailure)
        {
            return Task.FromResult(Result.Failure<ReservationRow>(normalized.Error!));
        }

        var n = normalized.Value!;
        // The payload pairs the id with the input, so reusing a requestId for a different
        // reservation counts as different content.
        return RunReservationAsync(UpdateOperation, requestId, new { id, n }, async () =>
        {
            // The row lock is taken before the status is read, so a concurrent seat or cancel on
            // the same reservation is seen in its latest state.
            var loaded = await LockReservationAsync(id, ct).ConfigureAwait(false);
            if (loaded.IsFailure)
            {
                return Result.Failure<Guid>(loaded.Error!);
            }

            var reservation = loaded.Value!;
            // Only Booked rows can be edited. Unlike cancel or seat, this path has no same-state
            // shortcut, so retries depend on the idempotency record.
            if (reservation.Status != ReservationStatus.Booked)
            {
                return Result.Failure<Guid>(Error.Conflict("Yalnız bekleyen (oturtulmamış) rezervasyon düzenlenebilir."));
            }

            var tablesResult = await LoadTablesAsync(n.TableIds, ct).ConfigureAwait(false);
            if (tablesResult.IsFailure)
            {
                return Result.Failure<Guid>(tablesResult.Error!);
            }

            // The fields are overwritten before CheckConflictsAsync, which then tests the new
            // start and duration. It excludes this reservation's own id, so the row never
            // conflicts with itself.
            reservation.PartySize = n.PartySize;
            reservation.StartsAtUtc = n.StartsAtUtc;
            reservation.DurationMinutes = n.DurationMinutes!.Value;
            reservation.CustomerName = n.CustomerName;
            reservation.CustomerPhone = n.CustomerPhone;
            reservation.Note = n.Note;
            reservation.UpdatedBy = session.UserId;
            // The erased marker is cleared only when new contact data arrives. For example, an
            // erased reservation edited with a phone number gets PiiErasedAtUtc reset to null,
            // while an edit that supplies only the required name keeps it.
            if (reservation.PiiErasedAtUtc is not null && (n.CustomerPhone is not null || n.Note is not null))
            {
                reservation.PiiErasedAtUtc = null;
            }

            var conflicts = await CheckConflictsAsync(reservation, tablesResult.Value!, n.AcknowledgeConflict, ct).ConfigureAwait(false);
            if (conflicts.IsFailure)
            {
                return Result.Failure<Guid>(conflicts.Error!);
            }

            // The table set is replaced in full by the new list. An empty list leaves the
            // reservation without tables, and conflict checking returns early in that case.
            await this.reservations.ReplaceTablesAsync(reservation.Id, n.TableIds, ct).ConfigureAwait(false);
            await this.reservations.UpdateAsync(reservation, ct).ConfigureAwait(false);
            return Result.Success(reservation.Id);
        }, ct);
    }

    /// <summary>Rezervasyonu iptal eder: masalar serbest kalır (boşalan masa adisyona bağlanmaz).</summary>
    public Task<Result<ReservationRow>> CancelAsync(Guid id, Guid? requestId = null, CancellationToken ct = default)
    {
        return RunReservationAsync(CancelOperation, requestId, new { id }, async () =>
        {
            var loaded = await LockReservationAsync(id, ct).ConfigureAwait(false);
            if (loaded.IsFailure)
            {
                return Result.Failure<Guid>(loaded.Error!);
            }

            var reservation = loaded.Value!;
            // Cancelling an already cancelled reservation returns success without another write,
            // so repeated cancels without a requestId still succeed.
            if (reservation.Status == ReservationStatus.Cancelled)
            {
                return Result.Success(reservation.Id);
            }

            // Seated and other closed states are refused, with a separate message for the seated
            // case.
            if (reservation.Status != ReservationStatus.Booked)
            {
                return Result.Failure<Guid>(Error.Conflict(reservation.Status == ReservationStatus.Seated
                    ? "Oturtulmuş rezervasyon iptal edilemez; masa ziyareti adisyonla birlikte kapanır."
                    : "Bu rezervasyon kapanmış; iptal edilemez."));
            }

            // The status transition is delegated to ReservationNoShowRules.Close and then
            // persisted; table links are left as they are.
            await CloseReservationAsync(reservation, ReservationStatus.Cancelled, ct).ConfigureAwait(false);
            return Result.Success(reservation.Id);
        }, ct);
    }

    /// <summary>"Gelmedi" olarak işaretler — yalnız rezervasyon saati geldiyse/geçtiyse (erken basma engeli).</summary>
    public Task<Result<ReservationRow>> MarkNoShowAsync(Guid id, Guid? requestId = null, CancellationToken ct = default)
    {
        return RunReservationAsync(NoShowOperation, requestId, new { id }, async () =>
        {
            var loaded = await LockReservationAsync(id, ct).ConfigureAwait(false);
            if (loaded.IsFailure)
            {
                return Result.Failure<Guid>(loaded.Error!);
            }

            var reservation = loaded.Value!;
            // This mirrors cancel: a reservation already marked NoShow returns success without
            // writing.
            if (reservation.Status == ReservationStatus.NoShow)
            {
                return Result.Success(reservation.Id);
            }

            if (reservation.Status != ReservationStatus.Booked)
            {
                return Result.Failure<Guid>(Error.Conflict("Yalnız bekleyen rezervasyon 'Gelmedi' olarak işaretlenebilir."));
            }

            // The time gate uses the locked row's start time and the current clock, so it reflects
            // any edit committed just before.
            if (!ReservationNoShowRules.CanMarkManually(reservation.StartsAtUtc, clock.UtcNow))
            {
                return Result.Failure<Guid>(Error.Conflict("Rezervasyon saati gelmeden 'Gelmedi' işaretlenemez."));
            }

            await CloseReservationAsync(reservation, ReservationStatus.NoShow, ct).ConfigureAwait(false);
            return Result.Success(reservation.Id);
        }, ct);
    }

    /// <summary>
    /// Rezervasyonu bir masa ziyaretine yerleştirir. Masalar boş olmalı (dolu ise hata). Ziyaret,
    /// rezervasyonun masalarıyla + kişi sayısıyla açılır; garson verildiyse atanır.
    /// </summary>
    /// <remarks>
    /// <paramref name="tableIds"/> verilirse ziyaret bu masalarla açılır ve ardından rezervasyonun
    /// masa bağları bu masalara göç ettirilir. Null/boşsa mevcut masa bağları kullanılır.
    /// </remarks>
    public Task<Result<ReservationRow>> SeatAsync(
        Guid id,
        IReadOnlyList<Guid>? tableIds = null,
        int? guestCount = null,
        Guid? requestId = null,
        Guid? waiterUserId = null,
        CancellationToken ct = default)
    {
        // The guest count override is optional; when it is null, the reservation's PartySize is
        // used later. Its range is the same 1–200 that ValidateContact enforces.
        if (guestCount.HasValue && (guestCount < 1 || guestCount > 200))
        {
            return Task.FromResult(Result.Failure<ReservationRow>(Error.Validation($"Kişi sayısı 1 ile {200} arasında olmalıdır.")));
        }

        // Duplicates are dropped before the payload is built. The first remaining id becomes the
        // visit's primary table in OpenVisitAsync.
        var requested = tableIds?.Distinct().ToList();
        return RunReservationAsync(
            SeatOperation,
            requestId,
            waiterUserId is null ? new { id, requested, guestCount } : new { id, requested, guestCount, waiterUserId },
            async () =>
        {
            var locked = await LockReservationAsync(id, ct).ConfigureAwait(false);
            if (locked.IsFailure)
            {
                return Result.Failure<Guid>(locked.Error!);
            }

            var reservation = locked.Value!;
            // An already seated reservation returns success without opening a second visit.
            if (reservation.Status == ReservationStatus.Seated)
            {
                return Result.Success(reservation.Id);
            }

            if (reservation.Status != ReservationStatus.Booked)
            {
                return Result.Failure<Guid>(Error.Conflict("Bu rezervasyon kapanmış; yerleştirilemez."));
            }

            // Garson önce doğrulanır — geçersizse hiçbir masa bağı/ziyaret yazılmaz.
            var waiter = await TableVisitLifecycle.ValidateWaiterAsync(users, waiterUserId, ct).ConfigureAwait(false);
            if (waiter.IsFailure)
            {
                return Result.Failure<Guid>(waiter.Error!);
            }

            // Yerleştirilecek masalar (istemcinin yerleştirmek istediği küme). Verilmediyse
            // rezervasyonun mevcut masa bağları kullanılır.
            var target = requested is { Count: > 0 }
                ? requested
                : (await reservations.ListTableIdsAsync(reservation.Id, ct).ConfigureAwait(false)).ToList();

            // Only current occupancy is checked when seating; overlapping bookings from other
            // reservations do not block it.
            var seated = await OpenVisitAsync(target, guestCount ?? reservation.PartySize, ct, waiterUserId).ConfigureAwait(false);
            if (seated.IsFailure)
            {
                return Result.Failure<Guid>(seated.Error!);
            }

            // Rezervasyonun masa bağları gerçekten yerleştirilen masalara göç ettirilir.
            if (requested is { Count: > 0 })
            {
                // Links are migrated only after the visit has opened. If seating fails, the
                // closure returns a failure and RunAsync rolls back everything.
                await reservations.ReplaceTablesAsync(reservation.Id, requested, ct).ConfigureAwait(false);
            }

            // Setting Seated and VisitId ties the reservation to the open visit. After that, edit,
            // cancel and no-show all refuse the reservation.
            reservation.Status = ReservationStatus.Seated;
            reservation.VisitId = seated.Value;
            reservation.UpdatedBy = session.UserId;
            await reservations.UpdateAsync(reservation, ct).ConfigureAwait(false);
            logger.LogInformation(
                "{UserId} kullanıcısı {ReservationId} rezervasyonunu {VisitId} ziyaretiyle yerleştirdi.",
                session.UserId, reservation.Id, seated.Value);
            return Result.Success(reservation.Id);
        }, ct);
    }

    /// <summary>Rezervasyonun kişisel verisini (telefon, not, müşteri adı) siler — KVKK silme istemi.</summary>
    public Task<Result<ReservationRow>> ErasePiiAsync(Guid id, Guid? requestId = null, CancellationToken ct = default)
    {
        return RunReservationAsync(EraseOperation, requestId, new { id }, async () =>
        {
            // The lock and branch check make erasure of a missing or foreign-branch reservation
            // report not found.
            var loaded = await LockReservationAsync(id, ct).ConfigureAwait(false);
            if (loaded.IsFailure)
            {
                return Result.Failure<Guid>(loaded.Error!);
            }

            // The repository reports whether anything was erased, and only then is the erasure
            // logged. Success is returned either way, so repeated erasures succeed.
            if (await reservations.ErasePiiAsync(id, clock.UtcNow, session.UserId, ct).ConfigureAwait(false))
            {
                logger.LogInformation(
                    "{UserId} kullanıcısı {ReservationId} rezervasyonunun kişisel verisini sildi (KVKK).",
                    session.UserId, id);
            }

            return Result.Success(id);
        }, ct);
    }

    /// <summary>Rezervasyonsuz bekleme listesine yazar.</summary>
    public Task<Result<WaitlistRow>> AddToWaitlistAsync(WaitlistInput input, Guid? requestId = null, CancellationToken ct = default)
    {
        // Uses the same trimming and contact validation as reservations; a blank phone or note
        // becomes null.
        var name = input.CustomerName?.Trim();
        var phone = Clean(input.CustomerPhone);
        var note = Clean(input.Note);
        var invalid = ValidateContact(input.PartySize, name, phone, note);
        if (invalid is not null)
        {
            return Task.FromResult(Result.Failure<WaitlistRow>(invalid));
        }

        // QuotedWaitMinutes may be null; the pattern rejects only values outside 0–600.
        if (input.QuotedWaitMinutes is < 0 or > 600)
        {
            return Task.FromResult(Result.Failure<WaitlistRow>(Error.Validation("Tahmini bekleme 0 ile 600 dakika arasında olmalıdır.")));
        }

        // The payload uses the cleaned values, so inputs that differ only in surrounding
        // whitespace produce the same content.
        return RunWaitlistAsync(
            WaitlistAddOperation,
            requestId,
            new { input.PartySize, name, phone, note, input.QuotedWaitMinutes },
            async () =>
            {
                var entry = new WaitlistEntry
                {
                    Id = Guid.NewGuid(),
                    BranchId = session.BranchId,
                    PartySize = input.PartySize,
                    CustomerName = name,
                    CustomerPhone = phone,
                    Note = note,
                    QuotedWaitMinutes = input.QuotedWaitMinutes,
                    Status = WaitlistStatus.Waiting,
                    CreatedBy = session.UserId,
                    UpdatedBy = session.UserId,
                };

                await waitlist.InsertAsync(entry, ct).ConfigureAwait(false);
                return Result.Success(entry.Id);
            }, ct);
    }

    /// <summary>Bekleyeni masaya alır: seçilen masaları kişi sayısıyla bir ziyarete açar ve kaydı "Seated" yapar.</summary>
    public Task<Result<WaitlistRow>> SeatWaitlistAsync(
        Guid id,
        IReadOnlyList<Guid> tableIds,
        int? guestCount = null,
        Guid? requestId = null,
        CancellationToken ct = default)
    {
        // A null table list becomes empty and is rejected before the transaction opens;
        // OpenVisitAsync repeats the check.
        var target = tableIds?.Distinct().ToList() ?? [];
        if (target.Count == 0)
        {
            return Task.FromResult(Result.Failure<WaitlistRow>(Error.Validation("Yerleştirmek için en az bir masa seçin.")));
        }

        // A null guestCount passes this check, and the entry's PartySize is used instead.
        if (guestCount is < 1 or > 200)
        {
            return Task.FromResult(Result.Failure<WaitlistRow>(Error.Validation($"Kişi sayısı 1 ile {200} arasında olmalıdır.")));
        }

        return RunWaitlistAsync(WaitlistSeatOperation, requestId, new { id, target, guestCount }, async () =>
        {
            var locked = await LockWaitlistAsync(id, ct).ConfigureAwait(false);
            if (locked.IsFailure)
            {
                return Result.Failure<Guid>(locked.Error!);
            }

            var entry = locked.Value!;
            // An already seated entry returns success without opening another visit.
            if (entry.Status == WaitlistStatus.Seated)
            {
                return Result.Success(entry.Id);
            }

            if (entry.Status != WaitlistStatus.Waiting)
            {
                return Result.Failure<Guid>(Error.Conflict("Bu kayıt bekleme listesinden çıkmış; yerleştirilemez."));
            }

            // No waiter is passed, so waitlist visits open without a waiter assignment.
            var opened = await OpenVisitAsync(target, guestCount ?? entry.PartySize, ct).ConfigureAwait(false);
            if (opened.IsFailure)
            {
                return Result.Failure<Guid>(opened.Error!);
            }

            entry.Status = WaitlistStatus.Seated;
            entry.VisitId = opened.Value;
            // ClosedAtUtc records when the entry left the list; it is set on seating as well as on
            // removal.
            entry.ClosedAtUtc = clock.UtcNow;
            entry.UpdatedBy = session.UserId;
            await waitlist.UpdateAsync(entry, ct).ConfigureAwait(false);
            return Result.Success(entry.Id);
        }, ct);
    }

    /// <summary>Bekleyeni listeden çıkarır (iptal ya da ayrıldı) — yalnız "Waiting" kaydı.</summary>
    public Task<Result<WaitlistRow>> RemoveFromWaitlistAsync(Guid id, WaitlistStatus reason, Guid? requestId = null, CancellationToken ct = default)
    {
        // Only Cancelled and Left are accepted as removal reasons; Waiting and Seated are rejected
        // before any transaction.
        if (reason is not (WaitlistStatus.Cancelled or WaitlistStatus.Left))
        {
            return Task.FromResult(Result.Failure<WaitlistRow>(Error.Validation("Çıkış nedeni 'Cancelled' ya da 'Left' olmalıdır.")));
        }

        // The reason goes into the payload as its name string.
        return RunWaitlistAsync(WaitlistRemoveOperation, requestId, new { id, reason = reason.ToString() }, async () =>
        {
            var loaded = await LockWaitlistAsync(id, ct).ConfigureAwait(false);
            if (loaded.IsFailure)
            {
                return Result.Failure<Guid>(loaded.Error!);
            }

            var entry = loaded.Value!;
            // Repeating the same reason succeeds without a write. A different closed status, such
            // as Left after Cancelled, falls through to the conflict below.
            if (entry.Status == reason)
            {
                return Result.Success(entry.Id);
            }

            if (entry.Status != WaitlistStatus.Waiting)
            {
                return Result.Failure<Guid>(Error.Conflict("Bu kayıt bekleme listesinden zaten çıkmış."));
            }

            entry.Status = reason;
            entry.ClosedAtUtc = clock.UtcNow;
            entry.UpdatedBy = session.UserId;
            await waitlist.UpdateAsync(entry, ct).ConfigureAwait(false);
            return Result.Success(entry.Id);
        }, ct);
    }

    /// <summary>Bekleme kaydının kişisel verisini (telefon, not, müşteri adı) siler — KVKK silme istemi.</summary>
    public Task<Result<WaitlistRow>> EraseWaitlistPiiAsync(Guid id, Guid? requestId = null, CancellationToken ct = default)
    {
        return RunWaitlistAsync(WaitlistEraseOperation, requestId, new { id }, async () =>
        {
            var loaded = await LockWaitlistAsync(id, ct).ConfigureAwait(false);
            if (loaded.IsFailure)
            {
                return Result.Failure<Guid>(loaded.Error!);
            }

            // As with reservations, the erasure is logged only when the repository reports a
            // change, and success is returned regardless.
            if (await waitlist.ErasePiiAsync(id, clock.UtcNow, session.UserId, ct).ConfigureAwait(false))
            {
                logger.LogInformation(
                    "{UserId} kullanıcısı {EntryId} bekleme kaydının kişisel verisini sildi (KVKK).",
                    session.UserId, id);
            }

            return Result.Success(id);
        }, ct);
    }

    /// <summary>Ham rezervasyon girdisini doğrular ve normalize eder.</summary>
    private static Result<NormalizedInput> Normalize(ReservationInput input)
    {
        // The name is only trimmed, so a blank name reaches ValidateContact and fails there; phone
        // and note pass through Clean.
        var name = input.CustomerName?.Trim();
        var phone = Clean(input.CustomerPhone);
        var note = Clean(input.Note);
        var invalid = ValidateContact(input.PartySize, name, phone, note);
        if (invalid is not null)
        {
            return Result.Failure<NormalizedInput>(invalid);
        }

        // A missing duration defaults to 90 minutes, which lies inside the 15–720 window.
        var duration = input.DurationMinutes ?? 90;
        if (duration is < MinDurationMinutes or > MaxDurationMinutes)
        {
            return Result.Failure<NormalizedInput>(Error.Validation($"Süre {MinDurationMinutes} ile {MaxDurationMinutes} dakika arasında olmalıdır."));
        }

        // default(DateTime) means no start time was supplied.
        if (input.StartsAtUtc == default)
        {
            return Result.Failure<NormalizedInput>(Error.Validation("Rezervasyon saati zorunludur."));
        }

        // A null list becomes empty. Duplicates are dropped before the empty-id and count checks,
        // so 14 entries containing 12 distinct ids pass.
        var tableIds = (input.TableIds ?? []).Distinct().ToList();
        if (tableIds.Contains(Guid.Empty))
        {
            return Result.Failure<NormalizedInput>(Error.Validation("Geçersiz masa kimliği."));
        }

        if (tableIds.Count > MaxTables)
        {
            return Result.Failure<NormalizedInput>(Error.Validation($"Bir rezervasyona en fazla {MaxTables} masa atanabilir."));
        }

        // Local values are converted to UTC. Utc and Unspecified values keep their clock reading
        // and are only labelled as UTC; for example, an Unspecified 19:00 becomes 19:00 UTC.
        var startsAtUtc = DateTime.SpecifyKind(
            input.StartsAtUtc.Kind == DateTimeKind.Local ? input.StartsAtUtc.ToUniversalTime() : input.StartsAtUtc,
            DateTimeKind.Utc);

        return Result.Success(new NormalizedInput(
            input.PartySize, startsAtUtc, duration, name, phone, note, tableIds, input.AcknowledgeConflict));
    }

    /// <summary>Kişi sayısı ve metin alanlarının ortak doğrulaması.</summary>
    private static Error? ValidateContact(int partySize, string? name, string? phone, string? note)
    {
        // Checks run in order and the first failure is returned; null means the input is valid.
        if (partySize is < 1 or > 200)
        {
            return Error.Validation($"Kişi sayısı 1 ile {200} arasında olmalıdır.");
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return Error.Validation("Müşteri adı zorunludur.");
        }

        // Lengths are measured after trimming, so surrounding spaces do not count toward the
        // limits.
        if (name!.Length > MaxNameLength)
        {
            return Error.Validation($"Müşteri adı en fazla {MaxNameLength} karakter olabilir.");
        }

        if (phone is not null && phone.Length > MaxPhoneLength)
        {
            return Error.Validation($"Telefon en fazla {MaxPhoneLength} karakter olabilir.");
        }

        if (note is not null && note.Length > MaxNoteLength)
        {
            return Error.Validation($"Not en fazla {MaxNoteLength} karakter olabilir.");
        }

        return null;
    }

    /// <summary>
    /// Whitespace-only or null input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Loads tables one at a time in the given order and stops at the first one that is missing,
    /// inactive or from another branch. The order is preserved, and OpenVisitAsync relies on it to
    /// choose the primary table.
    /// </summary>
    private async Task<Result<IReadOnlyList<Table>>> LoadTablesAsync(IReadOnlyList<Guid> tableIds, CancellationToken ct)
    {
        var loaded = new List<Table>();
        foreach (var tableId in tableIds ?? Array.Empty<Guid>())
        {
            var table = await tables.GetByIdAsync(tableId, ct).ConfigureAwait(false);
            if (table is null)
            {
                return Result.Failure<IReadOnlyList<Table>>(new Error("not_found", "Masa bulunamadı."));
            }

            if (!table.IsActive)
            {
                return Result.Failure<IReadOnlyList<Table>>(Error.Conflict($"{Label(table)} masası pasif."));
            }

            // The active check comes first, so an inactive table from another branch is reported
            // as inactive.
            if (table.BranchId != session.BranchId)
            {
                return Result.Failure<IReadOnlyList<Table>>(Error.Validation("Masa bu şubeye ait değil."));
            }

            loaded.Add(table);
        }

        return Result.Success<IReadOnlyList<Table>>(loaded);
    }

    /// <summary>
    /// Falls back to a generic word when a table has no code, so error messages still read
    /// naturally.
    /// </summary>
    private static string Label(Table table) => string.IsNullOrWhiteSpace(table.Code) ? "Seçilen" : table.Code!;

    /// <summary>
    /// Seçilen masa/zaman aralığındaki diğer tutan rezervasyonları bulur. Çakışma varsa (onay verilmeden) hata
    /// döner; çakışma görüldüyse ve operatör onayladıysa rezervasyona işaret konur. Dolu masa da aynı kapıya girer.
    /// </summary>
    private async Task<Result<bool>> CheckConflictsAsync(
        Reservation reservation,
        IReadOnlyList<Table> selected,
        bool acknowledged,
        CancellationToken ct)
    {
        // With no tables there is nothing to conflict with, so no locks are taken.
        if (selected.Count == 0)
        {
            return Result.Success(true);
        }

        var now = clock.UtcNow;
        var ids = selected.Select(t => t.Id).ToList();
        // Önce masalar kilitlenir; rezervasyon/ziyaret/adisyon denetimi işlem içindeki güncel satır
        // durumundan yapılır.
        await reservations.LockTableSlotsAsync(ids, ct).ConfigureAwait(false);
        // Passing the reservation's own id keeps an edited reservation from matching its own slot.
        var holdingSlots = await reservations.ListHoldingSlotsAsync(
            ids, reservation.StartsAtUtc, reservation.EndsAtUtc, reservation.Id, ct).ConfigureAwait(false);

        // Occupancy is keyed by table id and handed to Find together with the slots, so an
        // occupied table counts as a conflict even when no booking overlaps.
        var occupied = new Dictionary<Guid, string>();
        foreach (var table in selected)
        {
            if (await IsOccupiedAsync(table.Id, ct).ConfigureAwait(false))
            {
                occupied[table.Id] = table.Code!;
            }
        }

        var found = ReservationConflicts.Find(reservation.StartsAtUtc, reservation.DurationMinutes, holdingSlots, reservation.Id, occupied, now);
        if (found.Count == 0)
        {
            return Result.Success(true);
        }

        // Without acknowledgement, the error metadata carries a reason and the conflict list so
        // the client can show them. Failed attempts record nothing, so the client may resend with
        // the same requestId and AcknowledgeConflict set.
        if (!acknowledged)
        {
            return Result.Failure<bool>(new Error(
                "conflict",
                "Seçilen masa zamanı başka bir rezervasyonla ya da dolu masayla çakışıyor. Çakışmayı görüp yine de kaydetmek için onay verin.",
                new Dictionary<string, object?>
                {
                    ["reason"] = "reservation_conflict",
                    ["conflicts"] = found,
                }));
        }

        // The acknowledgement is stamped only on the entity; the caller persists it through its
        // insert or update.
        reservation.ConflictAcknowledgedBy = session.UserId;
        reservation.ConflictAcknowledgedAtUtc = now;
        logger.LogWarning(
            "{UserId} kullanıcısı {ReservationId} rezervasyonunu {Count} çakışmaya rağmen onayladı.",
            session.UserId, reservation.Id, found.Count);
        return Result.Success(true);
    }

    /// <summary>Masada şu an aktif bir ziyaret üyeliği, açık bir ziyaret ya da açık bir satış var mı?</summary>
    private async Task<bool> IsOccupiedAsync(Guid tableId, CancellationToken ct)
    {
        // Three checks run in order and the first hit returns true: an active visit membership,
        // then an open visit, then an open sale.
        if (await visits.FindActiveMembershipAsync(tableId, ct).ConfigureAwait(false) is not null)
        {
            return true;
        }

        if (await visits.FindOpenByTableForUpdateAsync(tableId, ct).ConfigureAwait(false) is not null)
        {
            return true;
        }

        return await sales.FindOpenByTableAsync(tableId, ct).ConfigureAwait(false) is not null;
    }

    /// <summary>Belirtilen masalardan (dolu değilse) bir ziyaret açar: ilk masa birincil, kalanı üye.</summary>
    private async Task<Result<Guid>> OpenVisitAsync(IReadOnlyList<Guid> tableIds, int guestCount, CancellationToken ct, Guid? waiterUserId = null)
    {
        // These repeat the callers' checks because both seat paths reach this method with values
        // they computed themselves.
        if (tableIds.Count == 0)
        {
            return Result.Failure<Guid>(Error.Validation("Yerleştirmek için en az bir masa seçin."));
        }

        if (guestCount is < 1 or > 200)
        {
            return Result.Failure<Guid>(Error.Validation($"Kişi sayısı 1 ile {200} arasında olmalıdır."));
        }

        var loaded = await LoadTablesAsync(tableIds, ct).ConfigureAwait(false);
        if (loaded.IsFailure)
        {
            return Result.Failure<Guid>(loaded.Error!);
        }

        // Every table is checked before anything is inserted, so a single occupied table stops the
        // whole seating.
        foreach (var table in loaded.Value!)
        {
            if (await IsOccupiedAsync(table.Id, ct).ConfigureAwait(false))
            {
                return Result.Failure<Guid>(Error.Conflict($"{Label(table)}: {TableOccupiedMessage}"));
            }
        }

        var now = clock.UtcNow;
        // The first table becomes the visit's primary table; the remaining tables join as
        // non-primary members.
        var primary = loaded.Value![0];
        var visit = TableVisitLifecycle.NewOpenVisit(
            primary.BranchId, primary.Id, null, guestCount, waiterUserId, session.UserId, now);
        // A false result means the open visit could not be inserted on the primary table, and it
        // is reported as that table being occupied.
        if (!await visits.TryInsertOpenAsync(visit, ct).ConfigureAwait(false))
        {
            var raced = loaded.Value[0];
            return Result.Failure<Guid>(Error.Conflict($"{Label(raced)}: {TableOccupiedMessage}"));
        }

        // A waiter assignment is written only when a waiter was given; ValidateWaiterAsync has
        // already checked it on the reservation path.
        if (waiterUserId is not null)
        {
            await TableVisitLifecycle.WriteWaiterAssignmentAsync(
                visits, visit.Id, null, waiterUserId, session.UserId, null, now, ct).ConfigureAwait(false);
        }

        // A membership insert that fails returns a conflict for that table. RunAsync then rolls
        // back, which also undoes the visit already inserted.
        foreach (var table in loaded.Value.Skip(1))
        {
            if (!await visits.TryInsertMembershipAsync(new TableVisitTable
                {
                    VisitId = visit.Id,
                    TableId = table.Id,
                    IsPrimary = false,
                    JoinedAtUtc = now,
                    JoinedBy = session.UserId,
                }, ct).ConfigureAwait(false))
            {
                return Result.Failure<Guid>(Error.Conflict($"{Label(table)}: {TableOccupiedMessage}"));
            }
        }

        return Result.Success(visit.Id);
    }

    /// <summary>Rezervasyonu belirtilen son haline indirger (iptal/Gelmedi) ve kaydeder.</summary>
    private async Task CloseReservationAsync(Reservation reservation, ReservationStatus status, CancellationToken ct)
    {
        // ReservationNoShowRules.Close applies the final status and stamps the user and time; the
        // update then persists the result.
        ReservationNoShowRules.Close(reservation, status, session.UserId, clock.UtcNow);
        await reservations.UpdateAsync(reservation, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes a row lock inside the current transaction. A branch mismatch is reported exactly like
    /// a missing row.
    /// </summary>
    private async Task<Result<Reservation>> LockReservationAsync(Guid id, CancellationToken ct)
    {
        var reservation = await reservations.LockForUpdateAsync(id, ct).ConfigureAwait(false);
        if (reservation is null || reservation.BranchId != session.BranchId)
        {
            return Result.Failure<Reservation>(new Error("not_found", "Rezervasyon bulunamadı."));
        }

        return Result.Success(reservation);
    }

    private async Task<Result<WaitlistEntry>> LockWaitlistAsync(Guid id, CancellationToken ct)
    {
        var entry = await waitlist.LockForUpdateAsync(id, ct).ConfigureAwait(false);
        if (entry is null || entry.BranchId != session.BranchId)
        {
            return Result.Failure<WaitlistEntry>(new Error("not_found", "Bekleme kaydı bulunamadı."));
        }

        return Result.Success(entry);
    }

    /// <summary>Rezervasyon durum değiştiren komutu idempotency-protected olarak çalıştırır.</summary>
    private Task<Result<ReservationRow>> RunReservationAsync(
        string operation,
        Guid? requestId,
        object payload,
        Func<Task<Result<Guid>>> work,
        CancellationToken ct)
    {
        // Reads back the reservation row by id; the label is used in the not-read and not-found
        // messages.
        return RunAsync(operation, requestId, payload, work, id => reservations.GetRowAsync(id, ct), "Rezervasyon", ct);
    }

    /// <summary>Bekleme listesi komutunu idempotency-protected olarak çalıştırır.</summary>
    private Task<Result<WaitlistRow>> RunWaitlistAsync(
        string operation,
        Guid? requestId,
        object payload,
        Func<Task<Result<Guid>>> work,
        CancellationToken ct)
    {
        return RunAsync(operation, requestId, payload, work, id => waitlist.GetRowAsync(id, ct), "Bekleme kaydı", ct);
    }

    /// <summary>
    /// Bir komutu tek unit of work içinde çalıştırır. Aynı <c>requestId</c> aynı içerikle tekrar gelince kaydın
    /// <b>aynı</b> sonuç satırı döndürülür; farklı içerikle gelirse çakışma döner. Eşzamanlı masa değişikliği
    /// "Dolu" hatası olarak döner.
    /// </summary>
    private async Task<Result<TRow>> RunAsync<TRow>(
        string operation,
        Guid? requestId,
        object payload,
        Func<Task<Result<Guid>>> work,
        Func<Guid, Task<TRow?>> read,
        string what,
        CancellationToken ct)
        where TRow : class
    {
        // A null requestId disables idempotency; only Guid.Empty is rejected outright.
        if (requestId == Guid.Empty)
        {
            return Result.Failure<TRow>(Error.Validation("İşlem kimliği boş olamaz."));
        }

        if (requestId is not null && idempotency is null)
        {
            return Result.Failure<TRow>(Error.Unexpected("İdempotency deposu hazır değil."));
        }

        // Every command needs a signed-in user; this check runs before any transaction opens.
        if (session.UserId is not { } userId)
        {
            return Result.Failure<TRow>(Error.Validation("Aktif kullanıcı yok."));
        }

        // Aynı requestId farklı içerikle gelirse kurallı reddedilir.
        var payloadHash = requestId is null ? null : Pellenex.Application.Services.Idempotency.IdempotencyHasher.Compute(payload);

        // The lookup and the work share this transaction, so a record written by a concurrent
        // request becomes visible only once that request commits.
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // A known requestId skips the work entirely and replays the stored result; the
            // transaction is then rolled back.
            if (requestId is { } key && await idempotency.TryGetAsync(operation, key, ct).ConfigureAwait(false) is { } existing)
            {
                return await ReplayAndRollbackAsync(existing, payloadHash, read, what).ConfigureAwait(false);
            }

            var outcome = await work().ConfigureAwait(false);
            if (outcome.IsFailure)
            {
                // Failures roll back and record nothing, so the same requestId can be retried
                // later with corrected input.
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<TRow>(outcome.Error!);
            }

            if (requestId is { } storeKey)
            {
                // The record is written in the same transaction as the work, so both commit or
                // roll back together.
                await idempotency.RecordAsync(operation, storeKey, payloadHash, outcome.Value, ct, session.UserId).ConfigureAwait(false);
            }

            // The row is read before the commit. If it is missing, a failure is returned even
            // though the commit still happens.
            var row = await read(outcome.Value).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return row is null
                ? Result.Failure<TRow>(Error.Unexpected(what + " okunamadı."))
                : Result.Success(row);
        }
        catch (DbException ex) when (ex.SqlState == "23505" && requestId is not null && Pellenex.Application.Services.Idempotency.IdempotencyConstraint.IsViolation(ex))
        {
            // Aynı requestId ile yarışan eşzamanlı komut kazandı: bu işlem geri alınır ve
            // kazanan kayıt döndürülür (aynı istek tek sefer uygulanır).
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // After rolling back, a fresh transaction is opened only to read the winning record.
            // CancellationToken.None keeps this recovery from being abandoned on cancellation.
            await uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
            var winner = await idempotency.TryGetAsync(operation, requestId!.Value, CancellationToken.None).ConfigureAwait(false);
            if (winner is null)
            {
                // A unique violation with no readable winner has no result to replay, so the
                // transaction is closed and an unexpected error is returned.
                await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return Result.Failure<TRow>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
            }

            // Replays the winner's result with the same hash comparison as a normal retry.
            return await ReplayAndRollbackAsync(winner, payloadHash, read, what).ConfigureAwait(false);
        }
        catch (DbException ex) when (ex.SqlState == "23505")
        {
            // Benzersizlik ihlali: iki paralel istek aynı masada — biri kazanır, kaybedene net "Dolu" dönülür.
            logger.LogWarning(ex, "Rezervasyon komutu eşzamanlı masa değişikliğine takıldı: {Operation}", operation);
            // Any other unique violation is mapped to an occupied-table conflict after the
            // rollback.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<TRow>(Error.Conflict(TableOccupiedMessage));
        }
        catch (Exception ex)
        {
            // Every other exception, cancellation included, is logged and rolled back, and a
            // generic retry message is returned.
            logger.LogError(ex, "Rezervasyon komutu başarısız: {Operation}", operation);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<TRow>(Error.Unexpected("Rezervasyon işlemi tamamlanamadı. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>Var olan bir requestId'nin sonucunu döndürür: aynı içerikle replay, farklı içerikle çakışma.</summary>
    private async Task<Result<TRow>> ReplayAndRollbackAsync<TRow>(
        Pellenex.Application.Abstractions.Persistence.IdempotencyRecord replay,
        string? payloadHash,
        Func<Guid, Task<TRow?>> read,
        string what)
        where TRow : class
    {
        try
        {
            // Different content under the same operation and requestId is refused; identical
            // content rereads the stored ResultId.
            if (replay.PayloadHash != payloadHash)
            {
                return Result.Failure<TRow>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
            }

            // The row is read as it is now, so a replay returns the current state rather than the
            // state after the first run.
            var row = await read(replay.ResultId).ConfigureAwait(false);
            return row is null
                ? Result.Failure<TRow>(new Error("not_found", what + " bulunamadı."))
                : Result.Success(row);
        }
        finally
        {
            // A replay writes nothing, so the transaction is always rolled back, whether it ends
            // in a replay or a conflict.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// DurationMinutes is nullable in the record, but Normalize always fills it.
    /// </summary>
    private sealed record NormalizedInput(
        int PartySize,
        DateTime StartsAtUtc,
        int? DurationMinutes,
        string CustomerName,
        string? CustomerPhone,
        string? Note,
        IReadOnlyList<Guid> TableIds,
        bool AcknowledgeConflict);
}
