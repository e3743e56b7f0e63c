/*
 * Holds the single logged-in user of the process in mutable properties. SetUser fills all three
 * properties, and Clear empties all three.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Domain.Common;

namespace Pellenex.Infrastructure.Identity;

/// <summary>
/// Süreç başına (per-process) çalışan POS — tek bir giriş yapılmış kullanıcı vardır.
/// </summary>
public sealed class CurrentUser : ICurrentUser
{
    public Guid? UserId { get; private set; }
    public string? Username { get; private set; }
    public UserRole? Role { get; private set; }

    /// <summary>
    /// Only UserId decides this. Username and Role are set and cleared together with it by the two
    /// methods below.
    /// </summary>
    public bool IsAuthenticated => UserId.HasValue;

    public void SetUser(Guid userId, string username, UserRole role)
    {
        UserId = userId;
        Username = username;
        Role = role;
    }

    public void Clear()
    {
        UserId = null;
        Username = null;
        Role = null;
    }
}
