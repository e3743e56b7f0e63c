/*
 * Positional record bundling a product identifier with three read-only string lists.
 */
namespace Pellenex.Application.Services.Catalog;

public sealed record I18nFoodInput(Guid ProductId, IReadOnlyList<string> Contains, IReadOnlyList<string> Traces, IReadOnlyList<string> Tags);
