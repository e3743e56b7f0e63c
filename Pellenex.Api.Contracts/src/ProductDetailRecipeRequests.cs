/*
 * Request records set a product's consumption policy and describe recipe ingredient lines.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Api.Contracts.Dto;

public sealed record SetConsumptionPolicyRequest(string ConsumptionPolicy);

/// <summary>
/// Unit, conversion, waste and sort fields are optional and default to null when omitted.
/// </summary>
public sealed record RecipeLineRequest(
    Guid IngredientProductId, decimal Quantity, Guid? UnitId = null,
    decimal? ConversionFactor = null, decimal? WastePercent = null, int? SortOrder = null);
