namespace Pellenex.Application.Abstractions.Repositories;

// Insert/Update are plain writes with NO optimistic CAS (last-write-wins),
// so there is deliberately no token on Update below.
public interface IMenuDesignRepository
{
    Task<IReadOnlyList<MenuDesignRow>> ListAsync(CancellationToken ct = default);
    Task<MenuDesignRow?> GetAsync(Guid id, CancellationToken ct = default);
    Task InsertAsync(MenuDesignRow row, CancellationToken ct = default);
    /// <summary>
    /// Returns whether a row changed. Under last-write-wins a concurrent edit is overwritten, not
    /// rejected.
    /// </summary>
    Task<bool> UpdateAsync(MenuDesignRow row, CancellationToken ct = default);

    // Bool-affected return so the caller can throw NOT_FOUND on a missing row (handlers throw
    // NotFoundException on an affected count of 0).
    Task<bool> DeleteAsync(Guid id, Guid? userId, DateTime nowUtc, CancellationToken ct = default);

    // MenuDesigns.LogoData is varbinary (no path-valued DTO field).
    Task<MenuDesignLogo?> GetLogoAsync(Guid id, CancellationToken ct = default);
    Task<bool> SetLogoAsync(Guid id, byte[]? data, string? contentType, Guid? userId,
        DateTime nowUtc, CancellationToken ct = default);
}
