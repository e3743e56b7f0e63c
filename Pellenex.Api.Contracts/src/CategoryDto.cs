/*
 * Request payloads for creating and updating categories and product panels, each with a name and
 * sort order.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CreateCategoryRequest(string Name, int SortOrder);

public sealed record UpdateCategoryRequest(string Name, int SortOrder);

public sealed record CreateProductPanelRequest(string Name, int SortOrder);

public sealed record UpdateProductPanelRequest(string Name, int SortOrder);
