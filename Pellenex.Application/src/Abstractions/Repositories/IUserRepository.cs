/*
 * User storage adds lookup by username and the list of branch ids linked to a user.
 */
using Pellenex.Domain.Identity;

namespace Pellenex.Application.Abstractions.Repositories;

public interface IUserRepository : IRepository<User>
{
    Task<User?> GetByUsernameAsync(string username, CancellationToken ct = default);

    Task<IReadOnlyList<Guid>> ListBranchIdsAsync(Guid userId, CancellationToken ct = default);
}
