/*
 * Request records for saving catalog translations and per-product food lists together, plus the
 * menu's language list.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// EntityType is a plain string paired with EntityId, and Name and Description may each be null.
/// </summary>
public sealed record CatalogI18nTranslationRequest(string EntityType, Guid EntityId, string Language, string? Name, string? Description);
public sealed record CatalogI18nFoodRequest(Guid ProductId, IReadOnlyList<string>? Contains, IReadOnlyList<string>? Traces, IReadOnlyList<string>? Tags);
public sealed record SaveCatalogI18nRequest(IReadOnlyList<CatalogI18nTranslationRequest>? Translations, IReadOnlyList<CatalogI18nFoodRequest>? Foods);
public sealed record SaveMenuLanguagesRequest(IReadOnlyList<string>? Languages);
