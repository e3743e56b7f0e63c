/*
 * Sets a new PIN for a staff member chosen by id. The PIN is validated and trimmed by UserPinRules
 * before any database work, AdminAccessRules decides whether the current user may act on the
 * target's role, and the hashed PIN is saved in one transaction. Failures come back as Result
 * errors rather than exceptions, and a changed PinHash makes existing remember-me tokens fail
 * their fingerprint check in RememberLoginService.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Identity;

/// <summary>Yönetici personel PIN'ini sıfırlar. PIN kuralı <c>UserPinRules</c> ile denetlenir.</summary>
public sealed class ResetUserPinService
{
    private readonly IUnitOfWork _uow;
    private readonly IUserRepository _users;
    private readonly IPasswordHasher _hasher;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<ResetUserPinService> _logger;

    public ResetUserPinService(
        IUnitOfWork uow,
        IUserRepository users,
        IPasswordHasher hasher,
        ICurrentUser currentUser,
        ILogger<ResetUserPinService> logger)
    {
        _uow = uow;
        _users = users;
        _hasher = hasher;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(Guid id, string newPin, CancellationToken ct = default)
    {
        // Validation runs before the transaction opens; pin is the trimmed value, so " 1234 " is
        // hashed as "1234".
        var validationError = UserPinRules.Validate(newPin, out var pin);
        if (validationError is not null)
        {
            return Result.Failure<bool>(validationError);
        }

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var user = await _users.GetByIdAsync(id, ct).ConfigureAwait(false);
            if (user is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Kullanıcı"));
            }

            // No new role is passed because only the PIN changes; the check sees the target's
            // current role.
            var forbidden = AdminAccessRules.Check(_currentUser, user.Role, null);
            if (forbidden is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(forbidden);
            }

            user.PinHash = _hasher.Hash(pin);
            await _users.UpdateAsync(user, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            _logger.LogInformation("Personel PIN sıfırlandı: {Username} ({Id})", user.Username, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PIN sıfırlanırken hata: {Id}", id);
            // Rollback uses CancellationToken.None so a cancelled ct does not stop the cleanup;
            // any exception, cancellation included, becomes a generic Unexpected error with the
            // detail only in the log.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected("PIN sıfırlanamadı; ayrıntı sunucu günlüğünde."));
        }
    }
}
