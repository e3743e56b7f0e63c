using Pellenex.Domain.Catalog;

namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Access to <see cref="CatalogTranslation"/> tenant rows — the per-language
/// catalog name/description override layer (menu-and-catalog-localization-spec
/// 2026-07-12, M2). Soft-deleted rows stay out of every list, so removing one
/// falls lookups back to the parent's base-language value.
/// </summary>
public interface ICatalogTranslationRepository : IRepository<CatalogTranslation>
{
    /// <summary>
    /// Active rows whose Language is in <paramref name="languages"/> — the one
    /// query the whole M3 localized read path rides on
    /// (<c>LocalizedCatalogText</c> resolves parent-vs-row per
    /// parent, so a single call covers every entity type). Empty input returns
    /// empty without hitting the DB.
    /// </summary>
    Task<IReadOnlyList<CatalogTranslation>> ListByLanguagesAsync(
        IReadOnlyCollection<string> languages, CancellationToken ct = default);
}
