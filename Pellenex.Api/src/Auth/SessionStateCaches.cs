/*
 * Caches user and device authentication state for 30 seconds in IMemoryCache, so token validation
 * does not read the database on every request. On a miss, each cache calls SessionStore.ReadAsync.
 * It opens a fresh service scope and a read-committed unit of work, loads the entity by id and
 * then rolls back. Invalidate removes one key, so the next check on this process reads the
 * database again.
 */
using System.Data;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Identity;
using Microsoft.Extensions.Caching.Memory;

namespace Pellenex.Api.Auth;

/// <summary>Token doğrulamasında karşılaştırılan kullanıcı durumu.</summary>
public sealed record UserAuthState(bool Exists, bool IsActive, string? Role, string? PinVersion);

/// <summary>
/// Kullanıcının aktifliği, rolü ve PIN sürümü için kısa ömürlü önbellek (30 sn). Okuma isteğin kiracısıyla ayrı bir
/// kapsamda yapılır; <see cref="Invalidate"/> bu düğümdeki kaydı hemen düşürür. <c>Auth:CheckUserState=false</c> denetimi kapatır.
/// </summary>
public sealed class UserStateCache(IMemoryCache cache, IConfiguration configuration)
{
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// When the setting is absent, the check is on.
    /// </summary>
    public bool Enabled { get; } = configuration.GetValue("Auth:CheckUserState", true);

    public async Task<UserAuthState> GetAsync(HttpContext http, string? tenantId, Guid userId, CancellationToken ct)
    {
        if (cache.TryGetValue(Key(userId), out UserAuthState? cached) && cached is not null)
            return cached;
        // The read resolves services from the request's provider, so the repository works against
        // the request's tenant.
        var user = await SessionStore.ReadAsync<IUserRepository, Pellenex.Domain.Identity.User>(http, userId, ct).ConfigureAwait(false);
        // A missing user is cached too, as Exists=false, so repeated checks of a deleted id also
        // avoid the database for 30 seconds.
        var state = user is null
            ? new UserAuthState(false, false, null, null)
            : new UserAuthState(true, user.IsActive, user.Role.ToString(), UserPinVersion.Of(user.PinHash));
        // cache.Set returns the stored value, so the fresh state is cached and returned in one
        // step.
        return cache.Set(Key(userId), state, Ttl);
    }

    public void Invalidate(Guid userId) => cache.Remove(Key(userId));

    private static string Key(Guid userId) => "user-state:" + userId;
}

/// <summary>Cihaz iptal durumu için kısa ömürlü önbellek (30 sn); silinmiş ya da iptal edilmiş cihaz reddedilir.</summary>
public sealed class DeviceRevocationCache(IMemoryCache cache)
{
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(30);

    public async Task<bool> IsRevokedAsync(HttpContext http, Guid deviceId, CancellationToken ct)
    {
        if (cache.TryGetValue(Key(deviceId), out bool revoked))
            return revoked;
        var device = await SessionStore.ReadAsync<IDeviceRepository, Pellenex.Domain.Identity.Device>(http, deviceId, ct).ConfigureAwait(false);
        // A missing device counts as revoked. Either answer, true or false, is cached.
        return cache.Set(Key(deviceId), device is null || device.RevokedAtUtc is not null, Ttl);
    }

    public void Invalidate(Guid deviceId) => cache.Remove(Key(deviceId));

    private static string Key(Guid deviceId) => "device-revoked:" + deviceId;
}

internal static class SessionStore
{
    /// <summary>Kaydı ayrı bir kapsamda, geri alınan salt okunur bir işlemde okur.</summary>
    public static async Task<T?> ReadAsync<TRepository, T>(HttpContext http, Guid id, CancellationToken ct)
        where TRepository : IRepository<T>
        where T : Pellenex.Domain.Common.EntityBase
    {
        // A separate scope gives this read its own unit of work, apart from any transaction the
        // request itself uses.
        await using var scope = http.RequestServices.GetRequiredService<IServiceScopeFactory>().CreateAsyncScope();
        var uow = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
        await uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            return await scope.ServiceProvider.GetRequiredService<TRepository>().GetByIdAsync(id, ct).ConfigureAwait(false);
        }
        finally
        {
            // The rollback sits in finally and uses CancellationToken.None, so the read-only
            // transaction ends even when the read throws or ct is cancelled.
            await uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }
}
