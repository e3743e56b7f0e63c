/*
 * Declares storage for remember-me tokens found by hash, with rotation, revocation per device or
 * per user, and cleanup of stale tokens.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>مخزن توکن‌های «مرا به‌خاطر بسپار» با چرخش و لغو.</summary>
public interface IRememberTokenRepository
{
    Task InsertAsync(RememberTokenRow row, CancellationToken ct = default);
    Task<RememberTokenRow?> GetByHashAsync(string tokenHash, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// This call and the bulk calls below take the current UTC time from the caller and return an
    /// int count.
    /// </summary>
    Task<int> MarkRotatedAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);
    Task<int> DeleteStaleForUserAsync(Guid userId, DateTime nowUtc, CancellationToken ct = default);
    Task<int> RevokeForDeviceAsync(Guid userId, string deviceId, DateTime nowUtc, CancellationToken ct = default);
    Task<int> RevokeAllForUserAsync(Guid userId, DateTime nowUtc, CancellationToken ct = default);
}
