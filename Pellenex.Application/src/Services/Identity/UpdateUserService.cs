/*
 * Edits a staff record's name, username, role, active flag and, optionally, stock-entry
 * permission. The whole user list is loaded once inside a transaction, so the target lookup, the
 * last-manager check and the username check all work on the same list. The checks run in order:
 * existence, admin access for the current and requested roles, no self-deactivation, at least one
 * other active Admin or Manager, and a case-insensitive Turkish-culture username match. Fields are
 * written and committed only after all of them pass, and every failure is returned as a Result
 * error.
 */
using System.Globalization;
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Identity;

public sealed class UpdateUserService
{
    /// <summary>
    /// Turkish culture makes the case-insensitive username comparison follow Turkish casing, such
    /// as dotted and dotless i.
    /// </summary>
    private static readonly CultureInfo _tr = new("tr-TR");

    private readonly IUnitOfWork _uow;
    private readonly IUserRepository _users;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<UpdateUserService> _logger;

    public UpdateUserService(
        IUnitOfWork uow,
        IUserRepository users,
        ICurrentUser currentUser,
        ILogger<UpdateUserService> logger)
    {
        _uow = uow;
        _users = users;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<Result<bool>> ExecuteAsync(
        Guid id,
        string fullName,
        string username,
        UserRole role,
        bool isActive,
        CancellationToken ct = default,
        bool? canEnterStock = null)
    {
        // Blank inputs fail before the transaction opens; accepted values are stored trimmed.
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return Result.Failure<bool>(Error.Validation("Ad zorunlu"));
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            return Result.Failure<bool>(Error.Validation("Kullanıcı adı zorunlu"));
        }

        var fn = fullName.Trim();
        var un = username.Trim();

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var all = await _users.ListAsync(ct).ConfigureAwait(false);
            var user = all.FirstOrDefault(u => u.Id == id);
            if (user is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Kullanıcı"));
            }

            // Both the target's current role and the requested role are passed to
            // AdminAccessRules.
            var forbidden = AdminAccessRules.Check(_currentUser, user.Role, role);
            if (forbidden is not null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(forbidden);
            }

            // Applies only when the current user id is known and equals the target id.
            if (_currentUser.UserId is { } me && me == id && !isActive)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Kendi hesabınızı pasifleştiremezsiniz"));
            }

            // At least one other active Admin or Manager must remain. For example, the sole active
            // Manager cannot demote themselves.
            var wasManager = user.IsActive && IsManager(user.Role);
            // Trace: an active Manager set to a non-manager role gives wasManager true and
            // keepsManager false; if no other active Admin or Manager exists the count is 0 and
            // the update is refused. An already inactive manager never triggers this, since
            // wasManager is false.
            var keepsManager = isActive && IsManager(role);
            if (wasManager && !keepsManager &&
                all.Count(u => u.Id != id && u.IsActive && IsManager(u.Role)) == 0)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Sistemde en az bir aktif yönetici kalmalı"));
            }

            // The target itself is excluded, so keeping one's own username, or changing only its
            // case, passes.
            if (all.Any(u => u.Id != id && string.Compare(u.Username, un, _tr, CompareOptions.IgnoreCase) == 0))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Bu kullanıcı adı zaten kayıtlı"));
            }

            user.FullName = fn;
            user.Username = un;
            user.Role = role;
            user.IsActive = isActive;
            // A null canEnterStock leaves the existing permission unchanged.
            if (canEnterStock is { } enter)
            {
                user.CanEnterStock = enter;
            }

            await _users.UpdateAsync(user, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Personel güncellendi: {Username} ({Id})", un, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Personel güncellenirken hata: {Id}", id);
            // Rollback uses CancellationToken.None so cleanup still runs after cancellation; the
            // exception becomes a generic Unexpected error, with the detail only in the log.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected("Personel güncellenemedi; ayrıntı sunucu günlüğünde."));
        }
    }

    /// <summary>
    /// Admin and Manager both count toward the rule that an active manager must remain.
    /// </summary>
    private static bool IsManager(UserRole role) => role is UserRole.Admin or UserRole.Manager;
}
