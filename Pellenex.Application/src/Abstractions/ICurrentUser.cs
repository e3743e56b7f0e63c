using Pellenex.Domain.Common;

namespace Pellenex.Application.Abstractions;

/// <summary>
/// The actor behind the current request/session. <c>UserId</c> is null until the
/// auth module issues one; it is still populated so <c>CreatedBy</c>/<c>ModifiedBy</c>
/// tracking works from day one.
/// </summary>
public interface ICurrentUser
{
    Guid? UserId { get; }
    /// <summary>
    /// Username is non-nullable, so it can be recorded even while UserId is null.
    /// </summary>
    string Username { get; }
    UserRole? Role { get; }
    bool IsAuthenticated { get; }
}
