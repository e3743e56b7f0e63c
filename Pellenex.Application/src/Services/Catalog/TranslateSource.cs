/*
 * Immutable record carrying an entity's type, id, name, optional description and a read-only list
 * of languages.
 */
namespace Pellenex.Application.Services.Catalog;

public sealed record TranslateSource(
    string EntityType,
    Guid EntityId,
    string Name,
    string? Description,
    IReadOnlyList<string> Languages);
