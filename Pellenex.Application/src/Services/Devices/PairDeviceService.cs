/*
 * Pairs a new device to a branch by redeeming a one-time eight-digit code, and revokes paired
 * devices. PairDeviceService validates the input and opens a read-committed transaction. It then
 * finds the active code whose stored hash matches, consumes it and checks the code's branch. Last,
 * it inserts a device whose name is unique within that branch and returns the plain secret with
 * it. Any failure after the code is consumed rolls the transaction back, so the code stays usable
 * unless the device insert commits. RevokeDeviceService checks that the device exists, then
 * records the revocation with the current time, user and reason in one transaction.
 */
using System.Data;
using System.Data.Common;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Security;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Devices;

/// <summary>Eşleştirme kodunu doğrulayıp şubeye bağlı bir cihaz kimliği üretir.</summary>
public sealed class PairDeviceService
{
    private readonly IUnitOfWork _uow;
    private readonly IDevicePairingCodeRepository _codes;
    private readonly IDeviceRepository _devices;
    private readonly IBranchRepository _branches;
    private readonly IClock _clock;
    private readonly ICurrentUser _currentUser;
    private readonly ITenantContext _tenant;

    public PairDeviceService(IUnitOfWork uow, IDevicePairingCodeRepository codes, IDeviceRepository devices, IBranchRepository branches, IClock clock, ICurrentUser currentUser, ITenantContext tenant) =>
        (_uow, _codes, _devices, _branches, _clock, _currentUser, _tenant) = (uow, codes, devices, branches, clock, currentUser, tenant);

    public async Task<Result<DevicePaired>> ExecuteAsync(string code, string deviceName, string? platform, string? appVersion, CancellationToken ct = default)
    {
        // Accepts exactly eight ASCII digits, so "1234567" fails on length and "1234a567" fails on
        // the digit test, with the same message as an unknown code.
        if (string.IsNullOrWhiteSpace(code) || code.Length != 8 || code.Any(c => c is < '0' or > '9'))
            return Result.Failure<DevicePaired>(Error.Validation("Eşleştirme kodu geçersiz veya süresi doldu."));
        // The length is checked after trimming, so surrounding spaces don't count toward the
        // 200-character limit, and the trimmed name is the one stored.
        if (string.IsNullOrWhiteSpace(deviceName) || deviceName.Trim().Length > 200)
            return Result.Failure<DevicePaired>(Error.Validation("Cihaz adı zorunludur ve 200 karakteri geçemez."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // Set only after a successful commit; the finally block rolls back whenever it is still
        // false, which covers early returns and exceptions alike.
        var committed = false;
        try
        {
            // Tüm aktif kodlar doğrulanır; ilk eşleşen kullanılır.
            var now = _clock.UtcNow;
            var rows = await _codes.ListActiveForUpdateAsync(now, ct).ConfigureAwait(false);
            Pellenex.Domain.Identity.DevicePairingCode? matched = null;
            foreach (var row in rows)
            {
                // Every active row is checked even after a match, and only the first matching row
                // in list order is kept.
                if (DeviceCrypto.Verify(code, row.CodeHash) && matched is null)
                    matched = row;
            }
            if (matched is null)
            {
                // Nothing has been written on this path, so committing simply ends the transaction
                // before the failure is reported.
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                committed = true;
                return Result.Failure<DevicePaired>(Error.Validation("Eşleştirme kodu geçersiz veya süresi doldu."));
            }

            // A false result leaves committed unset, so the finally block rolls the transaction
            // back.
            var consumed = await _codes.TryConsumeAsync(matched.Id, now, ct).ConfigureAwait(false);
            if (!consumed)
                return Result.Failure<DevicePaired>(Error.Validation("Eşleştirme kodu geçersiz veya süresi doldu."));

            // Şube aktif ve aynı kiracıya ait olmalı.
            var branch = await _branches.GetByIdAsync(matched.BranchId, ct).ConfigureAwait(false);
            // Failing here rolls the transaction back, which also undoes the code consumption
            // above.
            if (branch is null || !branch.IsActive || branch.TenantId != _tenant.TenantId)
                return Result.Failure<DevicePaired>(Error.Validation("Eşleştirme kodu geçersiz veya süresi doldu."));

            // Only the hash of the secret is stored on the device; the plain value goes back to
            // the caller once, inside DevicePaired.
            var secret = DeviceCrypto.CreateSecret();
            // PairedBy credits whoever created the pairing code, while CreatedBy is the user
            // running this call.
            var device = new Pellenex.Domain.Identity.Device
            {
                Id = Guid.NewGuid(),
                BranchId = matched.BranchId,
                Name = await UniqueNameAsync(matched.BranchId, deviceName.Trim(), ct).ConfigureAwait(false),
                Kind = matched.Kind,
                Platform = string.IsNullOrWhiteSpace(platform) ? null : platform.Trim(),
                AppVersion = string.IsNullOrWhiteSpace(appVersion) ? null : appVersion.Trim(),
                SecretHash = DeviceCrypto.Hash(secret),
                PairedAtUtc = now,
                PairedBy = matched.CreatedBy,
                CreatedBy = _currentUser.UserId,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };
            // A concurrent insert with the same branch and name can raise SQLSTATE 23505 (unique
            // violation) here. The catch below turns it into a conflict result, and the finally
            // block rolls back.
            await _devices.InsertAsync(device, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            committed = true;

            return Result.Success(new DevicePaired(device, secret, branch.Name));
        }
        catch (DbException ex) when (ex.SqlState == "23505")
        {
            // (branch_id, name) eşliğinde anlık çarpışma.
            return Result.Failure<DevicePaired>(Error.Conflict("Bu cihaz adı az önce alındı, yeniden deneyin."));
        }
        finally
        {
            // CancellationToken.None keeps the caller's token from cancelling the rollback itself.
            if (!committed)
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the name unchanged if it is free, otherwise appends the first free number counting
    /// up from 2. Names are compared case-insensitively within the branch.
    /// </summary>
    private async Task<string> UniqueNameAsync(Guid branchId, string name, CancellationToken ct)
    {
        // Loads every management row and filters to this branch in memory.
        var taken = (await _devices.ListManagementAsync(ct).ConfigureAwait(false))
            .Where(r => r.Device.BranchId == branchId)
            .Select(r => r.Device.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name))
            return name;

        // Truncating to 190 characters leaves room for a space and a number under the
        // 200-character limit. For example, with "Kasa" and "Kasa 2" taken, "kasa" yields "kasa
        // 3".
        var baseName = name.Length > 190 ? name[..190] : name;
        // The loop always ends because the taken set is finite.
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName} {n}";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }
}

/// <summary>Bir cihazın kimliğini iptal eder.</summary>
public sealed class RevokeDeviceService
{
    private readonly IUnitOfWork _uow;
    private readonly IDeviceRepository _devices;
    private readonly ICurrentUser _currentUser;
    private readonly IClock _clock;

    public RevokeDeviceService(IUnitOfWork uow, IDeviceRepository devices, ICurrentUser currentUser, IClock clock) =>
        (_uow, _devices, _currentUser, _clock) = (uow, devices, currentUser, clock);

    /// <summary>
    /// A null or whitespace-only reason becomes empty and fails validation, as does one longer than
    /// 200 characters after trimming.
    /// </summary>
    public async Task<Result> ExecuteAsync(Guid deviceId, string reason, CancellationToken ct = default)
    {
        reason = reason?.Trim() ?? string.Empty;
        if (reason.Length == 0 || reason.Length > 200)
            return Result.Failure(Error.Validation("İptal nedeni zorunludur ve 200 karakteri geçemez."));

        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // With no finally block here, this early return has to roll back explicitly before
            // reporting not found.
            if (await _devices.GetByIdAsync(deviceId, ct).ConfigureAwait(false) is null)
            {
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                return Result.Failure(Error.NotFound("Cihaz"));
            }

            await _devices.RevokeAsync(deviceId, _clock.UtcNow, _currentUser.UserId, reason, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success();
        }
        catch
        {
            // Any exception, including one thrown by the commit, triggers a rollback and is
            // rethrown unchanged.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }
}
