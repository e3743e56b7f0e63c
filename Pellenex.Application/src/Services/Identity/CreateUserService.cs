/*
 * Adds a user after validating the name, username, PIN and the Admin-role rule, all before any
 * database work. Inside a ReadCommitted unit of work it loads every user and rejects a username
 * already present under a Turkish-culture case-insensitive comparison. It then inserts an active
 * user with the hashed normalized PIN and commits. Any exception is logged, rolled back with an
 * uncancellable token and turned into a generic failure.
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
/// Kullanıcı ekleme: ad/kullanıcı adı boş olamaz, kullanıcı adı tekil olmalı
/// (büyük/küçük harf duyarsız); PIN kurallardan geçmeli ve hash'lenerek saklanır
/// Admin rolünü yalnız Admin atayabilir.
/// </summary>
public sealed class CreateUserService(
    IUnitOfWork uow,
    IUserRepository users,
    IPasswordHasher hasher,
    ICurrentUser currentUser,
    ILogger<CreateUserService> logger)
{
    public async Task<Result<Guid>> ExecuteAsync(
        string fullName,
        string username,
        UserRole role,
        string pin,
        CancellationToken ct = default,
        bool canEnterStock = false)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return Result.Failure<Guid>(Error.Validation("Ad zorunlu"));
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            return Result.Failure<Guid>(Error.Validation("Kullanıcı adı zorunlu"));
        }

        var pinError = UserPinRules.Validate(pin, out var normalizedPin);
        if (pinError is not null)
        {
            return Result.Failure<Guid>(pinError);
        }

        // targetRole is null because no existing account is touched; only assigning Admin as the
        // new role can be refused here.
        var adminForbidden = AdminAccessRules.Check(currentUser, targetRole: null, newRole: role);
        if (adminForbidden is not null)
        {
            return Result.Failure<Guid>(adminForbidden);
        }

        // The trimmed values are both stored and used for the duplicate check, so ' ali ' is saved
        // and compared as 'ali'.
        var fn = fullName.Trim();
        var un = username.Trim();

        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var existing = await users.ListAsync(ct).ConfigureAwait(false);
            if (existing.Any(u => string.Compare(u.Username, un, _tr, System.Globalization.CompareOptions.IgnoreCase) == 0))
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<Guid>(Error.Validation("Bu kullanıcı adı zaten kayıtlı"));
            }

            var user = new User
            {
                FullName = fn,
                Username = un,
                Role = role,
                PinHash = hasher.Hash(normalizedPin),
                IsActive = true,
                CanEnterStock = canEnterStock,
            };
            await users.InsertAsync(user, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation("Yeni personel eklendi: {Username} ({Id})", un, user.Id);
            return Result.Success(user.Id);
        }
        catch (Exception ex)
        {
            // Logs the raw username argument, not the trimmed one.
            logger.LogError(ex, "Personel eklenirken hata: {Username}", username);
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<Guid>(Error.Unexpected("Personel eklenemedi; ayrıntı sunucu günlüğünde."));
        }
    }

    /// <summary>
    /// Shared culture used only by the duplicate-username comparison.
    /// </summary>
    private static readonly System.Globalization.CultureInfo _tr = new("tr-TR");
}
