/*
 * Counts PIN and pairing attempts in memory for each string key, built from a user id or a client
 * IP. A caller calls TryBegin before checking a PIN, then Succeeded on success or Refund when the
 * attempt should not count. TooManyAttempts turns a lockout wait into a 429 response with
 * Retry-After. Each entry is locked on its own, so concurrent requests for one key update its
 * counter consistently. State lives only in this instance.
 */
using System.Collections.Concurrent;

namespace Pellenex.Api.Auth;

/// <summary>
/// Bellek içi PIN/eşleştirme deneme sınırı. <c>TryBegin*</c> denemeyi önceden sayar; 15 dakikada
/// <see cref="MaxAttempts"/> denemeden sonra anahtar <see cref="Lockout"/> boyunca kilitlenir.
/// Başarı sayacı siler, <c>Refund*</c> yanlış PIN sayılmayan denemeyi geri verir.
/// </summary>
public sealed class PinAttemptGuard
{
    public const int MaxAttempts = 5;
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The window is fixed from the first attempt of a cycle; it does not slide with each attempt.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    private readonly ConcurrentDictionary<string, Entry> _entries = new();

    /// <summary>Kilitliyse kalan süre, değilse null (deneme sayıldı).</summary>
    public TimeSpan? TryBegin(string key)
    {
        var now = DateTime.UtcNow;
        var entry = _entries.GetOrAdd(key, _ => new Entry());
        lock (entry)
        {
            // While locked, the remaining time is returned and the attempt is not counted.
            if (entry.LockedUntilUtc is { } until && until > now)
                return until - now;
            // An expired lock, or a window begun more than 15 minutes ago, starts a fresh cycle at
            // zero.
            if (entry.LockedUntilUtc is not null || now - entry.FirstAtUtc > Window)
            {
                entry.LockedUntilUtc = null;
                entry.Count = 0;
                entry.FirstAtUtc = now;
            }
            // Trace: calls 1 to 5 raise Count to 5 and return null. The sixth call in the same
            // window finds 5, locks the key and returns the full five minutes.
            if (entry.Count >= MaxAttempts)
            {
                entry.LockedUntilUtc = now + Lockout;
                return Lockout;
            }
            entry.Count++;
            return null;
        }
    }

    /// <summary>
    /// Removing the entry clears both the count and any lock.
    /// </summary>
    public void Succeeded(string key) => _entries.TryRemove(key, out _);

    public void Refund(string key)
    {
        // Unknown keys are ignored, and the count never drops below zero. A lock already set is
        // not lifted.
        if (_entries.TryGetValue(key, out var entry))
            lock (entry) entry.Count = Math.Max(0, entry.Count - 1);
    }

    public TimeSpan? TryBeginUser(HttpContext http, Guid userId) => TryBegin(UserKey(userId));

    public void SucceededUser(HttpContext http, Guid userId) => Succeeded(UserKey(userId));

    public void RefundUser(HttpContext http, Guid userId) => Refund(UserKey(userId));

    /// <summary>Yöneticinin kullanıcı kilidini açması.</summary>
    public void UnlockUser(Guid userId) => Succeeded(UserKey(userId));

    /// <summary>Yalnız PIN ile giriş: istemci IP'si başına.</summary>
    public TimeSpan? TryBeginPinLogin(HttpContext http) => TryBegin("pin-login:" + ClientIp(http));

    public void SucceededPinLogin(HttpContext http) => Succeeded("pin-login:" + ClientIp(http));

    /// <summary>Cihaz eşleştirme: istemci IP'si başına.</summary>
    public static string PairKey(HttpContext http) => "pair:" + ClientIp(http);

    public static IResult TooManyAttempts(HttpContext http, TimeSpan wait)
    {
        // Both values round up and are at least one. For example, a 90-second wait gives
        // Retry-After 90 and a message of 2 minutes.
        var seconds = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds));
        http.Response.Headers.RetryAfter = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return Results.Problem(
            $"Çok fazla hatalı deneme. {Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes))} dakika sonra tekrar deneyin.",
            statusCode: StatusCodes.Status429TooManyRequests, title: "Too many requests");
    }

    private static string UserKey(Guid userId) => "user:" + userId;

    /// <summary>
    /// Connections with no remote address all share this one fallback key, and so share one
    /// counter.
    /// </summary>
    private static string ClientIp(HttpContext http) => http.Connection.RemoteIpAddress?.ToString() ?? "bilinmeyen-ip";

    private sealed class Entry
    {
        /// <summary>
        /// Attempts counted in the current window, when the window began, and when any lock ends.
        /// </summary>
        public int Count;
        public DateTime FirstAtUtc = DateTime.UtcNow;
        public DateTime? LockedUntilUtc;
    }
}
