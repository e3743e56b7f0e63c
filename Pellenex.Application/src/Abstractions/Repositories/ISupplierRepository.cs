/*
 * Supplier storage adds a read intended for updates and a profile update that writes name, phone,
 * tax number and active flag.
 */
using Pellenex.Domain.Parties;

namespace Pellenex.Application.Abstractions.Repositories;

public interface ISupplierRepository : IRepository<Supplier>
{
    Task<Supplier?> GetForUpdateAsync(Guid id, CancellationToken ct = default);

    Task UpdateProfileAsync(Guid id, string name, string? phone, string? taxNo, bool isActive, CancellationToken ct = default);
}
