/*
 * Authenticates a device by id and raw secret inside a read-committed unit of work. On success it
 * stores the clock's current time as the device's last-seen time, commits, and returns the device
 * with that time set. Every failure path and any exception ends in a rollback through the finally
 * block.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Identity;
using Pellenex.Application.Security;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Devices;

/// <summary>
/// Bir POS cihazını kimliği ve paylaşılan sırrı ile doğrular; başarılı olursa cihazın
/// son görülme zamanını günceller ve cihazı döner.
/// </summary>
public sealed class IssueDeviceTokenService
{
    private readonly IUnitOfWork _uow;
    private readonly IDeviceRepository _devices;
    private readonly IClock _clock;

    public IssueDeviceTokenService(IUnitOfWork uow, IDeviceRepository devices, IClock clock)
    {
        _uow = uow;
        _devices = devices;
        _clock = clock;
    }

    /// <param name="deviceId">Cihaz kimliği.</param>
    /// <param name="secret">Ham cihaz sırrı; kayıtlı hash ile karşılaştırılır.</param>
    public async Task<Result<Device>> ExecuteAsync(
        Guid deviceId, string secret, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        // Set only after CommitAsync succeeds, so the finally block rolls back on both
        // Unauthorized returns and on any exception.
        var committed = false;
        try
        {
            var device = await _devices.GetForAuthenticationAsync(deviceId, ct).ConfigureAwait(false);
            // An unknown id and a wrong secret give the same message. The revoked check runs only
            // after the secret has matched.
            if (device is null || !DeviceCrypto.Verify(secret, device.SecretHash))
                return Result.Failure<Device>(Error.Unauthorized("Cihaz kimliği geçersiz."));
            if (device.RevokedAtUtc is not null)
                return Result.Failure<Device>(Error.Unauthorized("Bu cihazın erişimi iptal edildi."));

            var now = _clock.UtcNow;
            await _devices.UpdateLastSeenAsync(deviceId, now, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            committed = true;

            // The in-memory device is changed only after the commit succeeds, so the returned
            // object carries the stored last-seen time.
            device.LastSeenAtUtc = now;
            return Result.Success(device);
        }
        finally
        {
            // The rollback gets CancellationToken.None instead of ct, so a cancelled caller token
            // does not cancel it.
            if (!committed)
                await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
