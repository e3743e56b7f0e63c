/*
 * Authenticates staff by PIN under a ReadCommitted unit of work that is rolled back in finally on
 * every path, since both methods only read. ExecuteAsync checks the PIN against every active user
 * with a stored hash and accepts it only when exactly one verifies; ExecuteForUserAsync checks a
 * single known user. Both return an AuthenticatedUser whose PinVersion is derived from the stored
 * hash, and every rejection after the empty-PIN check uses WrongPinMessage.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Identity;

/// <summary>
/// PIN ile kimlik doğrulama: aktif kullanıcı listelenir,
/// PIN her birine karşı denetlenir; yalnız tam BİR eşleşme oturum kurar. Aynı PIN
/// birden çok kullanıcıya denk gelirse giriş reddedilir (belirsizlik =
/// güvenlik riski).
/// </summary>
public sealed class AuthenticatePinService(
    IUnitOfWork uow,
    IUserRepository users,
    IPasswordHasher hasher)
{
    public const string WrongPinMessage = "PIN hatalı";

    /// <summary>
    /// Bu hata "PIN hatalı" doğrulama hatası mı?
    /// </summary>
    public static bool IsWrongPin(Error error)
    {
        // Relies on the exact code and message, so rewording WrongPinMessage changes what this
        // recognises; the empty-PIN failure carries a different message and is not matched.
        return error.Code == "validation" && error.Message == WrongPinMessage;
    }

    public async Task<Result<AuthenticatedUser>> ExecuteAsync(string pin, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return Result.Failure<AuthenticatedUser>(Error.Validation("PIN boş olamaz"));
        }

        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await users.ListAsync(ct).ConfigureAwait(false);

            User? match = null;
            var matches = 0;
            // The loop does not stop at the first hit: it verifies against every active user so
            // that duplicates can be counted.
            foreach (var user in all)
            {
                if (user.IsActive && user.PinHash is not null && hasher.Verify(pin, user.PinHash))
                {
                    matches++;
                    match ??= user;
                }
            }

            // Zero matches and two or more matches give the same WrongPinMessage, so a caller
            // cannot tell an ambiguous PIN from a wrong one; for example, if users A and B share a
            // PIN, matches is 2 and login fails for both of them.
            if (match is null || matches != 1)
            {
                return Result.Failure<AuthenticatedUser>(Error.Validation(WrongPinMessage));
            }

            return Result.Success(
                new AuthenticatedUser(
                    match.Id,
                    match.FullName,
                    match.Role,
                    match.CanEnterStock,
                    PinVersion: UserPinVersion.Of(match.PinHash)));
        }
        finally
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Yalnızca belirli bir kullanıcı için PIN doğrulaması yapar. Tüm kullanıcılara
    /// karşı belirsiz eşleşmeyi değil, "bu kullanıcı + PIN" doğrular.
    /// </summary>
    public async Task<Result<AuthenticatedUser>> ExecuteForUserAsync(Guid userId, string pin, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            return Result.Failure<AuthenticatedUser>(Error.Validation("PIN boş olamaz"));
        }

        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var user = await users.GetByIdAsync(userId, ct).ConfigureAwait(false);
            // Unknown, inactive and PIN-less users fail with the same message as a wrong PIN.
            if (user is null || !user.IsActive || user.PinHash is null)
            {
                return Result.Failure<AuthenticatedUser>(Error.Validation(WrongPinMessage));
            }

            if (!hasher.Verify(pin, user.PinHash))
            {
                return Result.Failure<AuthenticatedUser>(Error.Validation(WrongPinMessage));
            }

            return Result.Success(
                new AuthenticatedUser(
                    user.Id,
                    user.FullName,
                    user.Role,
                    user.CanEnterStock,
                    PinVersion: UserPinVersion.Of(user.PinHash)));
        }
        finally
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
