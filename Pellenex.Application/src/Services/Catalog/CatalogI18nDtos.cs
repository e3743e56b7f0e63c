/*
 * Immutable records carrying catalog localization data: per-language names and descriptions,
 * per-product allergen and tag lists, and an overview bundling them with selectable options.
 */
namespace Pellenex.Application.Services.Catalog;
public sealed record I18nTranslationDto(string EntityType, Guid EntityId, string Language, string Name, string Description);
public sealed record I18nFoodDto(Guid ProductId, IReadOnlyList<string> Contains, IReadOnlyList<string> Traces, IReadOnlyList<string> Tags);
/// <summary>
/// Pairs a code with a display name; the overview uses it for supported languages, allergens and
/// tags.
/// </summary>
public sealed record I18nOption(string Code, string Name);
public sealed record CatalogI18nOverview(IReadOnlyList<string> Languages, IReadOnlyList<I18nOption> SupportedLanguages, IReadOnlyList<I18nOption> Allergens, IReadOnlyList<I18nOption> Tags, IReadOnlyList<I18nEntityDto> Entities, IReadOnlyList<I18nTranslationDto> Translations, IReadOnlyList<I18nFoodDto> Foods);
public sealed record I18nTranslationInput(string EntityType, Guid EntityId, string Language, string Name, string Description);
