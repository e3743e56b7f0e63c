namespace Pellenex.Application.Abstractions.Repositories;

// Image (banner/product photo) assets and themes share ONE accessor.
// Projection-list methods (List/Count) exclude the binary data column entirely and Insert takes
// the data as a separate parameter from the metadata row. Only GetDataAsync returns the bytes.
public interface IMenuDesignAssetRepository
{
    Task<IReadOnlyList<MenuDesignAssetRow>> ListAsync(string? kind, Guid? designId,
        CancellationToken ct = default);
    Task<int> CountAsync(string? kind, Guid? designId, CancellationToken ct = default);
    /// <summary>
    /// The bytes travel apart from the row, so List/Count projections never carry them.
    /// </summary>
    Task InsertAsync(MenuDesignAssetRow row, byte[] data, Guid? userId, DateTime nowUtc,
        CancellationToken ct = default);
    /// <summary>
    /// The only read that returns the bytes. Null when no asset has that id.
    /// </summary>
    Task<MenuDesignAssetData?> GetDataAsync(Guid assetId, CancellationToken ct = default);
    /// <summary>
    /// False when no asset with that id was deleted.
    /// </summary>
    Task<bool> DeleteAsync(Guid assetId, CancellationToken ct = default);

    // Design-delete cascade: hard-delete the design-owned image assets in the same DB transaction
    // as the design delete. Do not call from public menus.
    Task DeleteByDesignAsync(Guid designId, CancellationToken ct = default);

    // Themes — kind-discriminated rows sharing MenuDesignAssets (no second accessor).
    Task<IReadOnlyList<MenuDesignThemeRow>> ListThemesAsync(CancellationToken ct = default);
    Task<int> CountThemesAsync(CancellationToken ct = default);

    // Upsert. Returns the row's final state.
    Task<MenuDesignThemeRow> UpsertThemeAsync(string name, string themeJson, Guid? userId,
        DateTime nowUtc, CancellationToken ct = default);
    /// <summary>
    /// Themes are upserted by name, so the name is what identifies an existing theme.
    /// </summary>
    Task<bool> ThemeExistsAsync(string name, CancellationToken ct = default);
    Task<bool> DeleteThemeAsync(Guid id, CancellationToken ct = default);
}
