/*
 * Soft-deletes a user through the repository inside a ReadCommitted unit of work, after checks
 * applied in this order: the user exists, the Admin rule allows the caller, the caller is not
 * deleting themself, and removing the user still leaves another active Manager or Admin. Each
 * refusal rolls back before returning. Any exception is logged, rolled back with an uncancellable
 * token and returned as a generic failure.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Identity;

/// <summary>
/// Personel silme (soft delete — kayıt korunur, Users satırı fiziksel
/// silinmez): Admin hesabını yalnız Admin silebilir, çağıran kendi hesabını
/// silemez ve sistemde en az bir aktif yönetici (Manager/Admin) kalmalı.
/// </summary>
public sealed class DeleteUserService(
    IUnitOfWork uow,
    IUserRepository users,
    ICurrentUser currentUser,
    ILogger<DeleteUserService> logger)
{
    public async Task<Result<bool>> ExecuteAsync(Guid id, CancellationToken ct = default)
    {
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await users.ListAsync(ct).ConfigureAwait(false);
            var user = all.FirstOrDefault(u => u.Id == id);
            if (user is null)
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.NotFound("Kullanıcı"));
            }

            // Silme aslında rolü etkileyen bir yazma — Admin hesabına dokunmak
            // Admin dışında kimseye açık değil.
            var forbidden = AdminAccessRules.Check(currentUser, user.Role);
            if (forbidden is not null)
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(forbidden);
            }

            // Compares ids only, so a self-delete is refused whatever the caller's role.
            if (currentUser.UserId == id)
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<bool>(Error.Validation("Kendi hesabınızı silemezsiniz"));
            }

            // Only an active Manager or Admin needs the last-manager check. For example, with
            // active managers A and B, deleting A counts 1 other and proceeds, but deleting B
            // afterwards counts 0 and is refused. Inactive users are left out of the count.
            if (user.IsActive && IsManager(user.Role))
            {
                var activeManagers = all.Count(u => u.Id != id && u.IsActive && IsManager(u.Role));
                if (activeManagers == 0)
                {
                    await uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<bool>(Error.Validation("Sistemde en az bir aktif yönetici kalmalı"));
                }
            }

            // Reached only after every check has passed.
            await users.SoftDeleteAsync(id, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation("Personel silindi (soft): {Username} ({Id})", user.Username, id);
            return Result.Success(true);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Personel silinirken hata: {Id}", id);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<bool>(Error.Unexpected("Personel silinemedi; ayrıntı sunucu günlüğünde."));
        }
    }

    /// <summary>
    /// Admin counts as a manager for the last-manager rule.
    /// </summary>
    private static bool IsManager(UserRole role) => role is UserRole.Manager or UserRole.Admin;
}
