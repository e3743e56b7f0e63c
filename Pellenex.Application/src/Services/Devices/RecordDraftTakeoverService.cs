using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Identity;
using Pellenex.Application.Security;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Devices;

/// <summary>Bir devralma kaydının istek şekli.</summary>
public sealed record RecordDraftTakeoverCommand(
    Guid DeviceId,
    Guid BranchId,
    Guid ActorUserId,
    Guid FromUserId,
    Guid? TableId,
    string LocalDraftId,
    int ItemCount,
    string? Reason);

/// <summary>Kayıt sonucu. <see cref="Replayed"/> doğruysa aynı taslağın kaydı daha önce
/// yapılmıştır ve istemci kayıt kuyruğundan çıkarabilir.</summary>
public sealed record DraftTakeoverRecorded(DraftTakeover Takeover, bool Replayed);

/// <summary>
/// Başka bir çalışanın taslağının devralındığını kaydeder.
///
/// TASLAK GÖVDESİ GÖNDERİLMEZ: yalnızca devralan çalışan, taslağın sahibi, hangi taslak
/// (<see cref="RecordDraftTakeoverCommand.LocalDraftId"/>), kaç kalem
/// (<see cref="RecordDraftTakeoverCommand.ItemCount"/>), hangi masa
/// (<see cref="RecordDraftTakeoverCommand.TableId"/>) ve hangi gerekçe kaydedilir.
///
/// YETKİ: devralan çalışanın rolü <c>sale.void</c> yetkisine sahip olmalıdır.
///
/// KİMLİK ANAHTARI: <c>(deviceId, actorUserId, localDraftId)</c>. Aynı taslağın tekrar
/// gönderilmesi yeni kayıt oluşturmaz; mevcut kayıt döner.
/// </summary>
public sealed class RecordDraftTakeoverService
{
    private readonly IUnitOfWork _uow;
    private readonly IDraftTakeoverRepository _takeovers;
    private readonly IDeviceRepository _devices;
    private readonly IUserRepository _users;
    private readonly IClock _clock;

    /// <summary>localDraftId en fazla 100 karakter.</summary>
    public const int MaxLocalDraftIdLength = 100;

    /// <summary>reason en fazla 200 karakter.</summary>
    public const int MaxReasonLength = 200;

    /// <summary>itemCount için üst sınır; aşırı değerleri kesmek için.</summary>
    public const int MaxItemCount = 10_000;

    public RecordDraftTakeoverService(
        IUnitOfWork uow,
        IDraftTakeoverRepository takeovers,
        IDeviceRepository devices,
        IUserRepository users,
        IClock clock)
    {
        _uow = uow;
        _takeovers = takeovers;
        _devices = devices;
        _users = users;
        _clock = clock;
    }

    public async Task<Result<DraftTakeoverRecorded>> ExecuteAsync(
        RecordDraftTakeoverCommand command, CancellationToken ct = default)
    {
        // A null ID becomes empty and fails the check below. Trimming means "  d1 " is stored and
        // matched as "d1", so retries that differ only in padding hit the same record.
        var localDraftId = command.LocalDraftId?.Trim() ?? string.Empty;
        if (localDraftId.Length == 0 || localDraftId.Length > MaxLocalDraftIdLength)
            return Fail(Error.Validation(
                $"Yerel taslak kimliği zorunludur ve {MaxLocalDraftIdLength} karakteri geçemez."));

        // Zero is allowed, so an empty draft can still be recorded; only negative counts or counts
        // above 10,000 are rejected.
        if (command.ItemCount is < 0 or > MaxItemCount)
            return Fail(Error.Validation("Taslak kalem sayısı geçersiz."));

        // A reason that is only whitespace is stored as null rather than as an empty string.
        var reason = string.IsNullOrWhiteSpace(command.Reason) ? null : command.Reason.Trim();
        if (reason is not null && reason.Length > MaxReasonLength)
            return Fail(Error.Validation($"Devralma gerekçesi {MaxReasonLength} karakteri geçemez."));

        // These checks need no database, so they run before a transaction is opened.
        if (command.FromUserId == Guid.Empty)
            return Fail(Error.Validation("Taslağın sahibi olan çalışan belirtilmelidir."));
        if (command.FromUserId == command.ActorUserId)
            return Fail(Error.Validation("Kendi taslağınızı devralamazsınız."));

        // From here on, every exit must roll back or commit; early returns go through
        // RollbackAsync.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // Cihaz geçerli ve aktif mi, bu şubeye mi ait?
            var device = await _devices.GetForAuthenticationAsync(command.DeviceId, ct).ConfigureAwait(false);
            // A missing device and a revoked device give the same Unauthorized result.
            if (device is null || device.RevokedAtUtc is not null)
                return await RollbackAsync(Error.Unauthorized("Bu cihazın erişimi iptal edildi."), ct).ConfigureAwait(false);
            if (device.BranchId != command.BranchId)
                return await RollbackAsync(Error.Forbidden("Cihaz bu şubeye ait değil."), ct).ConfigureAwait(false);

            // Devralan çalışan: etkin ve sale.void yetkili olmalı.
            var carrier = await _users.GetByIdAsync(command.ActorUserId, ct).ConfigureAwait(false);
            // Deleted, inactive and unpermitted actors all get the same Forbidden message.
            if (carrier is null || carrier.IsDeleted || !carrier.IsActive
                || !Capabilities.Has(carrier.Role, "sale.void"))
                return await RollbackAsync(
                    Error.Forbidden("Bu taslağı devralma yetkiniz yok."), ct).ConfigureAwait(false);

            // Taslağın SAHİBİ var olmalı — "sahibi" alanı serbest metin değil, gerçek bir kayıt.
            var owner = await _users.GetByIdAsync(command.FromUserId, ct).ConfigureAwait(false);
            if (owner is null || owner.IsDeleted)
                return await RollbackAsync(Error.NotFound("Taslak sahibi çalışan"), ct).ConfigureAwait(false);

            // Taslak sahibi belirli şubelere bağlıysa bu şube aralarında olmalı.
            var ownerBranchIds = await _users.ListBranchIdsAsync(command.FromUserId, ct)
                .ConfigureAwait(false);
            // An empty branch list means the owner is not restricted to any branch.
            if (ownerBranchIds.Count > 0 && !ownerBranchIds.Contains(command.BranchId))
                return await RollbackAsync(
                    Error.Forbidden("Taslak sahibi çalışan bu şubede değil."), ct).ConfigureAwait(false);

            // Aynı taslağın kaydı zaten var mı? Bu ucuz bir ön eleme; eşzamanlı bir istek
            // aynı kaydı yazabileceği için asıl kontrol aşağıdaki eklemede yapılır.
            var existing = await _takeovers.FindAsync(
                command.DeviceId, command.ActorUserId, localDraftId, ct).ConfigureAwait(false);
            // A replay returns the stored record as it is, even if this request carries a
            // different ItemCount or Reason.
            if (existing is not null)
            {
                // Nothing was written, so rolling back only closes the transaction.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Success(new DraftTakeoverRecorded(existing, Replayed: true));
            }

            var now = _clock.UtcNow;
            var entity = new DraftTakeover
            {
                Id = Guid.NewGuid(),
                BranchId = command.BranchId,
                DeviceId = command.DeviceId,
                TableId = command.TableId,
                FromUserId = command.FromUserId,
                ToUserId = command.ActorUserId,
                LocalDraftId = localDraftId,
                ItemCount = command.ItemCount,
                Reason = reason,
                CreatedAtUtc = now,
                CreatedBy = command.ActorUserId,
                UpdatedAtUtc = now,
                UpdatedBy = command.ActorUserId,
            };

            // False means the (device, actor, draft) key already exists, because a concurrent
            // request won the insert.
            var wrote = await _takeovers.TryInsertAsync(entity, ct).ConfigureAwait(false);
            if (!wrote)
            {
                // (deviceId, actorUserId, localDraftId) daha önce kaydedilmiş — eşzamanlı
                // bir istek aynı taslağı yazmış. Bu hata DEĞİL; kayıt zaten var.
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                // The first transaction was rolled back, so the winner's row is read in a new one.
                await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
                var winner = await _takeovers.FindAsync(
                    command.DeviceId, command.ActorUserId, localDraftId, ct).ConfigureAwait(false);
                await _uow.RollbackAsync(ct).ConfigureAwait(false);

                // If the winner's row cannot be found, the caller gets Conflict and may retry.
                return winner is null
                    ? Fail(Error.Conflict("Devralma kaydı yazılamadı; yeniden deneyin."))
                    : Result.Success(new DraftTakeoverRecorded(winner, Replayed: true));
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(new DraftTakeoverRecorded(entity, Replayed: false));
        }
        catch
        {
            // The original exception is rethrown after rollback, so the caller sees the real
            // failure.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Helper so each validation exit rolls back before returning its error.
    /// </summary>
    private async Task<Result<DraftTakeoverRecorded>> RollbackAsync(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Fail(error);
    }

    private static Result<DraftTakeoverRecorded> Fail(Error error) => Result.Failure<DraftTakeoverRecorded>(error);
}
