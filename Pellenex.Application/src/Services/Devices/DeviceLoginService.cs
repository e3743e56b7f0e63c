/*
 * Signs a user in on a registered device in three phases. First, a read-only transaction confirms
 * the device exists and is not revoked, and notes its branch. Next, the PIN service authenticates
 * the user. Last, a second transaction checks that the user may use that branch and is not a
 * supervisor. Both transactions are rolled back in finally blocks, so this method commits nothing
 * itself.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Devices;

public sealed record PairingCodeCreated(string Code, Guid BranchId, string BranchName, string Kind, DateTime ExpiresAtUtc);
public sealed record DevicePaired(Pellenex.Domain.Identity.Device Device, string DeviceSecret, string BranchName);
public sealed record DeviceUser(Guid Id, string DisplayName, string Role);

/// <summary>
/// Cihaz PIN'i zaten ayrı bir doğrulama faktörü olduğu için device-login kullanıcı şifresi istemez.
/// </summary>
public sealed class DeviceLoginService
{
    private readonly IUnitOfWork _uow;
    private readonly IDeviceRepository _devices;
    private readonly IUserRepository _users;
    private readonly AuthenticatePinService _pin;

    public DeviceLoginService(IUnitOfWork uow, IDeviceRepository devices, IUserRepository users, AuthenticatePinService pin) => (_uow, _devices, _users, _pin) = (uow, devices, users, pin);

    public async Task<Result<AuthenticatedUser>> ExecuteAsync(Guid deviceId, Guid userId, string rawPin, CancellationToken ct = default)
    {
        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // Declared outside the try so the branch read in the first transaction is still available
        // after that transaction is rolled back.
        Guid authorizedBranchId;
        try
        {
            var device = await _devices.GetForAuthenticationAsync(deviceId, ct).ConfigureAwait(false);
            if (device is null || device.RevokedAtUtc.HasValue) return Result.Failure<AuthenticatedUser>(Error.Unauthorized("Bu cihazın erişimi iptal edildi."));

            authorizedBranchId = device.BranchId;
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }

        // Runs between the two transactions, outside any unit of work begun here; a null PIN is
        // passed on as an empty string.
        var result = await _pin.ExecuteForUserAsync(userId, rawPin ?? string.Empty, ct).ConfigureAwait(false);
        if (result.IsFailure) return result;

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var branchIds = await _users.ListBranchIdsAsync(userId, ct).ConfigureAwait(false);
            // An empty branch list means no restriction. For example, a user with no branches
            // passes, but a user limited to branches A and B is refused on a device belonging to
            // branch C.
            if (branchIds.Count > 0 && !branchIds.Contains(authorizedBranchId))
                return Result.Failure<AuthenticatedUser>(Error.Unauthorized("Bu kullanıcının cihaz şubesine erişimi yok."));

            // Supervisors are refused here even with a valid PIN and a matching branch.
            if (result.Value.Role == Pellenex.Domain.Common.UserRole.Supervisor)
                return Result.Failure<AuthenticatedUser>(Error.Unauthorized("Bu kullanıcı mobil cihaz girişine uygun değil."));

            // On success, the PIN service's result is returned unchanged.
            return result;
        }
        finally { await _uow.RollbackAsync(ct).ConfigureAwait(false); }
    }
}
