using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Common;

namespace Pellenex.Application.Services.Devices;

/// <summary>
/// Bir cihazın üzerindeki kullanıcı değiştirme listesi — o şubedeki etkin kasiyer, garson,
/// müdür ve Admin (sahip) rolündeki çalışanlar. Hiçbir şubeye bağlı olmayan çalışanlar her şubede
/// listelenir. Sonuç görünen ada göre sıralanır.
/// </summary>
public sealed class ListDeviceUsersService
{
    private readonly IUnitOfWork _uow;
    private readonly IUserRepository _users;

    public ListDeviceUsersService(IUnitOfWork uow, IUserRepository users)
    {
        _uow = uow;
        _users = users;
    }

    public async Task<IReadOnlyList<DeviceUser>> ExecuteAsync(Guid branchId, CancellationToken ct = default)
    {
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            var all = await _users.ListAsync(ct).ConfigureAwait(false);
            var result = new List<DeviceUser>();
            // Only these four roles appear. Any other role is left out even if the user is active.
            foreach (var user in all.Where(x => x.IsActive && x.Role is
                UserRole.Cashier or UserRole.Waiter or UserRole.Manager or UserRole.Admin))
            {
                // This runs one branch query per matching user.
                var branchIds = await _users.ListBranchIdsAsync(user.Id, ct).ConfigureAwait(false);
                // A user with no branch links appears on every branch's device.
                if (branchIds.Count == 0 || branchIds.Contains(branchId))
                    result.Add(new DeviceUser(user.Id, user.FullName, user.Role.ToString()));
            }
            // Sorting uses the default string comparer on the full name.
            return result.OrderBy(x => x.DisplayName).ToList();
        }
        finally
        {
            // Nothing is written here, so the transaction is always rolled back.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
        }
    }
}
