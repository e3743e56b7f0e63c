/*
 * Changes a user's own PIN after checking the current one. The cheap checks run before any
 * database work: the current PIN must be present after trimming, the new PIN must pass
 * UserPinRules, and the new PIN must differ from the current one. Only then is a ReadCommitted
 * unit of work opened, the user found, the current PIN verified against the stored hash, and the
 * new hash saved and committed. The result is a fresh AuthenticatedUser whose PinVersion reflects
 * the new hash.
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
/// Personelin kendi PIN'ini değiştirmesi: mevcut PIN doğrulanmadan hiçbir şey
/// kaydedilmez; yeni PIN, PIN kurallarından geçmeli ve mevcut PIN'den farklı olmalıdır.
/// </summary>
public sealed class ChangeOwnPinService(
    IUnitOfWork uow,
    IUserRepository users,
    IPasswordHasher hasher,
    ILogger<ChangeOwnPinService> logger)
{
    public const string CurrentRequiredMessage = "Mevcut PIN zorunlu";
    public const string WrongCurrentMessage = "Mevcut PIN hatalı";
    public const string SameAsCurrentMessage = "Yeni PIN mevcut PIN ile aynı olamaz";

    public async Task<Result<AuthenticatedUser>> ExecuteAsync(
        Guid userId,
        string currentPin,
        string newPin,
        CancellationToken ct = default)
    {
        // A null current PIN becomes empty and fails here instead of throwing.
        var current = (currentPin ?? string.Empty).Trim();
        if (current.Length == 0)
        {
            return Result.Failure<AuthenticatedUser>(Error.Validation(CurrentRequiredMessage));
        }

        var pinError = UserPinRules.Validate(newPin, out var normalizedPin);
        if (pinError is not null)
        {
            return Result.Failure<AuthenticatedUser>(pinError);
        }

        // Compares the normalized new PIN with the trimmed current text, so the check works on
        // cleaned values rather than on the raw input.
        if (normalizedPin == current)
        {
            return Result.Failure<AuthenticatedUser>(Error.Validation(SameAsCurrentMessage));
        }

        await uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await users.ListAsync(ct).ConfigureAwait(false);
            var user = all.FirstOrDefault(u => u.Id == userId);

            // Missing, inactive or PIN-less users and a wrong current PIN all produce
            // WrongCurrentMessage, so the caller learns nothing about which check failed.
            if (user is null || !user.IsActive || user.PinHash is null || !hasher.Verify(current, user.PinHash))
            {
                await uow.RollbackAsync(ct).ConfigureAwait(false);
                logger.LogWarning("Kendi PIN değişiminde mevcut PIN doğrulanamadı: {UserId}", userId);
                return Result.Failure<AuthenticatedUser>(Error.Validation(WrongCurrentMessage));
            }

            user.PinHash = hasher.Hash(normalizedPin);
            await users.UpdateAsync(user, ct).ConfigureAwait(false);
            await uow.CommitAsync(ct).ConfigureAwait(false);

            logger.LogInformation(
                "Personel kendi PIN'ini değiştirdi: {Username} ({Id})", user.Username, userId);
            return Result.Success(new AuthenticatedUser(
                user.Id, user.FullName, user.Role, user.CanEnterStock,
                PinVersion: UserPinVersion.Of(user.PinHash)));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Kendi PIN değişiminde hata: {Id}", userId);
            // Uses CancellationToken.None so the rollback still runs when ct is what caused the
            // failure.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<AuthenticatedUser>(
                Error.Unexpected("PIN değiştirilemedi; ayrıntı sunucu günlüğünde."));
        }
    }
}
