/*
 * Issues, redeems and revokes remember-me tokens tied to a device. The caller gets a random
 * 32-byte Base64 string, while storage keeps only its SHA-256 hex hash plus a fingerprint of the
 * user's PIN hash, so a changed PIN hash makes older tokens fail. IssueAsync runs after a
 * successful login. LoginAsync trades a presented token for the authenticated user and a fresh
 * token, marking the old row rotated; RevokeAsync and RevokeAllForUserAsync mark rows revoked.
 * Each public method opens its own unit of work, and a global settings row can switch the feature
 * off, with a missing row meaning it is on.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Identity;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Identity;

/// <summary>"Beni hatırla": cihaza bağlı token; 30 gün geçerli, her başarılı girişte yenilenir (kayan).
/// Token yalnızca SHA-256 ile tutulur.</summary>
public sealed class RememberLoginService
{
    /// <summary>Hareketiz süre; her başarılı oturuşta yenilenir.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

    /// <summary>Her geçersiz/eksik denemede aynı belirsiz ileti (yokluk sızdırılmaz).</summary>
    public const string InvalidMessage = "Oturum hatırlama geçersiz; PIN ile giriş yapın.";

    /// <summary>
    /// Each public method begins this unit of work itself and ends it with a commit or rollback
    /// before returning or rethrowing.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly IRememberTokenRepository _tokens;
    private readonly IUserRepository _users;
    private readonly IReportSettingsRepository _settings;
    private readonly IClock _clock;
    private readonly ILogger<RememberLoginService> _logger;

    public RememberLoginService(
        IUnitOfWork uow,
        IRememberTokenRepository tokens,
        IUserRepository users,
        IReportSettingsRepository settings,
        IClock clock,
        ILogger<RememberLoginService> logger)
    {
        _uow = uow;
        _tokens = tokens;
        _users = users;
        _settings = settings;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>Özellik ayarlardan kapatılabilir; ayar yoksa açıktır.</summary>
    public async Task<bool> IsAllowedAsync(CancellationToken ct = default)
    {
        // Nothing is written here, so the transaction only gives the settings read a context and
        // is always rolled back.
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            return await AllowedInTxAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Başarılı (PIN/OAuth) girişten sonra çağrılır. Özellik kapalıysa veya sorun olursa null
    /// döner — giriş her zaman hatırlamadan bağımsız tamamlanır.</summary>
    public async Task<string?> IssueAsync(Guid userId, string deviceId, CancellationToken ct = default)
    {
        // Blank device ids, or ids longer than 200 characters, get no token; the length is checked
        // before trimming, so surrounding spaces count toward the 200.
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId.Length > 200)
        {
            return null;
        }

        // The outer catch turns any failure, including a failed commit or rollback, into a logged
        // warning and a null result, so issuing a token does not fail the login that called it.
        try
        {
            await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
            try
            {
                if (!await AllowedInTxAsync(ct).ConfigureAwait(false))
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return null;
                }

                var user = await _users.GetByIdAsync(userId, ct).ConfigureAwait(false);
                // A PIN hash is required because the stored fingerprint is derived from it;
                // missing or inactive users also get null.
                if (user is null || !user.IsActive || user.PinHash is null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return null;
                }

                // The device id is stored trimmed, matching the trimmed value LoginAsync compares
                // against.
                var raw = await InsertNewAsync(userId, deviceId.Trim(), user.PinHash, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return raw;
            }
            catch
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hatırlama tokenı üretilemedi: {UserId}", userId);
            return null;
        }
    }

    /// <summary>
    /// Validates a presented token and rotates it on success, returning the user and a new raw
    /// token; every rejection returns the same Unauthorized error from Fail, so callers cannot tell
    /// an unknown token from an expired or mismatched one.
    /// </summary>
    public async Task<Result<RememberLoginResult>> LoginAsync(
        string token, string deviceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(deviceId))
        {
            return Fail();
        }

        var device = deviceId.Trim();
        // Lookups use only the hash, so the raw token never reaches the repository.
        var hash = Hash(token.Trim());

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            // SpecifyKind labels the clock value as UTC without converting it, so the expiry
            // comparison and the timestamps written below carry the UTC kind.
            var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
            var row = await _tokens.GetByHashAsync(hash, ct).ConfigureAwait(false);

            if (row is null)
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Fail();
            }

            // İptal edilmiş token geri geldiyse: bu cihazın bütün hatırlamaları düşürülür
            // (çalınan cihazı hatırlamayı açık bırakmayız).
            if (row.RevokedAtUtc.HasValue)
            {
                // This path commits rather than rolls back, so the device-wide revocation persists
                // even though the login fails.
                await _tokens.RevokeForDeviceAsync(row.UserId, row.DeviceId, now, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                _logger.LogWarning("İptal edilmiş hatırlama tokenı tekrar sunuldu: kullanıcı {UserId}", row.UserId);
                return Fail();
            }

            var user = await _users.GetByIdAsync(row.UserId, ct).ConfigureAwait(false);
            // All must hold: same device (ordinal, case-sensitive), not expired, user present and
            // active with a PIN, and a row fingerprint equal to the current PIN hash's
            // fingerprint; after a PIN reset that gives a new hash, Fingerprint returns a
            // different value and the token is rejected.
            var valid = string.Equals(row.DeviceId, device, StringComparison.Ordinal) &&
                        row.ExpiresAtUtc > now &&
                        user is not null && user.IsActive && user.PinHash is not null &&
                        string.Equals(row.PinFingerprint, Fingerprint(user.PinHash), StringComparison.Ordinal);
            if (valid)
            {
                // The settings check runs only for otherwise valid rows, so once the feature is
                // switched off each token fails and is deleted when next presented.
                valid = await AllowedInTxAsync(ct).ConfigureAwait(false);
            }

            if (!valid)
            {
                // Invalid rows are deleted and the deletion committed, so the same token cannot be
                // retried.
                await _tokens.DeleteAsync(row.Id, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                return Fail();
            }

            // Eşzamanlı yeniden kullanımda yalnız bir kazanan var (satır kimlikli rotasyon).
            if (await _tokens.MarkRotatedAsync(row.Id, now, ct).ConfigureAwait(false) != 1)
            {
                // A count other than 1 is treated as concurrent reuse: every token for this user
                // and device is revoked and that revocation committed.
                await _tokens.RevokeForDeviceAsync(row.UserId, row.DeviceId, now, ct).ConfigureAwait(false);
                await _uow.CommitAsync(ct).ConfigureAwait(false);
                _logger.LogWarning("Hatırlama tokenı eşzamanlı yeniden kullanıldı: kullanıcı {UserId}", row.UserId);
                return Fail();
            }

            // Stale rows for the user are cleared before the replacement is inserted with a fresh
            // 30-day expiry, which makes the lifetime sliding.
            await _tokens.DeleteStaleForUserAsync(row.UserId, now, ct).ConfigureAwait(false);
            // user is non-null here because valid could only be true with a non-null user.
            var newRaw = await InsertNewAsync(user.Id, device, user.PinHash, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);

            // The user result carries UserPinVersion of the current PIN hash rather than the hash
            // itself.
            return Result.Success(new RememberLoginResult(
                new AuthenticatedUser(user.Id, user.FullName, user.Role, user.CanEnterStock,
                    UserPinVersion.Of(user.PinHash)),
                newRaw));
        }
        catch
        {
            // Unlike IssueAsync, exceptions here roll back any uncommitted revocation or rotation
            // and propagate to the caller.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Revokes every token of the row's user on the row's device; blank input, an unknown token or
    /// a different device id returns silently.
    /// </summary>
    public async Task RevokeAsync(string token, string deviceId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var row = await _tokens.GetByHashAsync(Hash(token.Trim()), ct).ConfigureAwait(false);
            // Yalnız bulunduğu cihaz iptal edebilir (sızan token tek başına yetmez).
            if (row is null || !string.Equals(row.DeviceId, deviceId.Trim(), StringComparison.Ordinal))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return;
            }

            await _tokens.RevokeForDeviceAsync(row.UserId, row.DeviceId,
                DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc), ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Revokes the user's tokens on all devices and returns the count reported by the repository.
    /// </summary>
    public async Task<int> RevokeAllForUserAsync(Guid userId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var count = await _tokens.RevokeAllForUserAsync(userId,
                DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc), ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return count;
        }
        catch
        {
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads the global (null-scope) settings inside the caller's open transaction; when no
    /// settings row exists the feature counts as allowed.
    /// </summary>
    private async Task<bool> AllowedInTxAsync(CancellationToken ct)
    {
        var settings = await _settings.GetByScopeAsync(null, ct).ConfigureAwait(false);
        return settings?.AllowRememberMe ?? true;
    }

    private async Task<string> InsertNewAsync(Guid userId, string deviceId, string pinHash, CancellationToken ct)
    {
        // 32 random bytes encode to a 44-character Base64 string; only its hash is stored, so this
        // return value is the single copy of the raw token.
        var raw = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var now = DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
        // CreatedBy and UpdatedBy are set to the token's own user.
        await _tokens.InsertAsync(new RememberTokenRow
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            DeviceId = deviceId,
            TokenHash = Hash(raw),
            PinFingerprint = Fingerprint(pinHash),
            LastUsedAtUtc = now,
            ExpiresAtUtc = now + Lifetime,
            CreatedAtUtc = now,
            CreatedBy = userId,
            UpdatedAtUtc = now,
            UpdatedBy = userId,
        }, ct).ConfigureAwait(false);
        return raw;
    }

    /// <summary>
    /// Single failure shape for all rejection paths, an Unauthorized error carrying InvalidMessage.
    /// </summary>
    private static Result<RememberLoginResult> Fail() =>
        Result.Failure<RememberLoginResult>(Error.Unauthorized(InvalidMessage));

    /// <summary>
    /// Produces 64 uppercase hex characters, the form stored as TokenHash and used for lookups.
    /// </summary>
    public static string Hash(string raw) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));

    /// <summary>
    /// The "pin:" prefix makes the fingerprint differ from Hash of the bare PIN hash; it changes
    /// whenever the PIN hash changes.
    /// </summary>
    private static string Fingerprint(string pinHash) => Hash("pin:" + pinHash);
}
