/*
 * Creates the first Admin account only when the user list is empty, inside one ReadCommitted unit
 * of work. The list is read first, so if any user exists the transaction is rolled back and false
 * is returned without the PIN being checked at all. Otherwise the PIN is validated, its normalized
 * form is hashed for a new active Admin, and the insert is committed.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;
using Pellenex.Domain.Identity;

namespace Pellenex.Application.Services.Identity;

/// <summary>
/// İlk Admin'i üretir. Yalnız kullanıcı kümesi tamamen boşken çalışır — varsa
/// hiçbir şey yapmaz. PIN açık düz değerle saklanmaz, hash'lenir.
/// </summary>
public sealed class AdminSeeder(IUnitOfWork uow, IUserRepository users, IPasswordHasher hasher)
{
    public async Task<bool> SeedAsync(string username, string fullName, string pin, CancellationToken ct = default)
    {
        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await users.ListAsync(ct).ConfigureAwait(false);
            if (all.Count > 0)
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                return false;
            }

            var pinError = UserPinRules.Validate(pin, out var normalizedPin);
            if (pinError is not null)
            {
                // An invalid PIN throws instead of returning an error; the catch below rolls back
                // the open transaction and rethrows to the caller.
                throw new ArgumentException(pinError.Message, nameof(pin));
            }

            var admin = new User
            {
                FullName = fullName,
                Username = username,
                Role = UserRole.Admin,
                PinHash = hasher.Hash(normalizedPin),
                IsActive = true,
            };
            await users.InsertAsync(admin, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            await uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }
}
