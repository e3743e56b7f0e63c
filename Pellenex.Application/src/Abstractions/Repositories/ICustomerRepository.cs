using Pellenex.Domain.Parties;

namespace Pellenex.Application.Abstractions.Repositories;

// List paging is at the MediatR layer (pageSize 10 000), so no separate
// Paged accessor is needed here.
public interface ICustomerRepository : IRepository<Customer>
{
    /// <summary>
    /// Nullable result: a missing id gives null, so check it before changing the customer.
    /// </summary>
    Task<Customer?> GetForUpdateAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Lookup by phone number. Null when no customer has that phone.
    /// </summary>
    Task<Customer?> GetByPhoneAsync(string phone, CancellationToken ct = default);

    // sp_MUSTERI_GUNCELLE: profile-field-only update — NEVER OdenmemisBorc
    // (sp_MUSTERI_EKLE_DUZENLE omits both OdenmemisBorc and isDeleted in its UPDATE branch).
    Task UpdateProfileAsync(Guid id, string name, string phone, decimal creditLimit,
        CancellationToken ct = default);

    // sp_MUSTERI_SYNC_DURUM: which of the given IDs are soft-deleted (IsDeleted=1).
    // IDs with no row at all, or not flagged as deleted, are absent from the result.
    Task<IReadOnlyList<Guid>> ListDeletedIdsAsync(IReadOnlyCollection<Guid> ids,
        CancellationToken ct = default);
}
