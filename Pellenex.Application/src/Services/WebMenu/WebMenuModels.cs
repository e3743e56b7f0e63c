/*
 * Immutable records that System.Text.Json writes as a menu snapshot, nested as snapshot, then
 * categories, then items, then option groups. Each property's JSON key is pinned by
 * JsonPropertyName, so renaming a C# member leaves the wire format unchanged. Members declared
 * with a null default are left out of written JSON when null. All other members are always
 * written.
 */
using System.Text.Json.Serialization;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>
/// Theme, Ordering and Languages are omitted from output when null. Because they sit at the end
/// with defaults, positional constructor calls that stop after Categories still compile.
/// </summary>
public sealed record WebMenuSnapshot(
  [property: JsonPropertyName("v")] int V,
  [property: JsonPropertyName("slug")] string Slug,
  [property: JsonPropertyName("businessName")] string BusinessName,
  [property: JsonPropertyName("branchName")] string BranchName,
  [property: JsonPropertyName("showPrices")] bool ShowPrices,
  [property: JsonPropertyName("currency")] string Currency,
  [property: JsonPropertyName("menuVersion")] int MenuVersion,
  [property: JsonPropertyName("menuPublishedAtUtc")] DateTime MenuPublishedAtUtc,
  [property: JsonPropertyName("categories")] IReadOnlyList<WebMenuCategory> Categories,
  [property: JsonPropertyName("theme")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  WebMenuTheme? Theme = null,
  [property: JsonPropertyName("ordering")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  WebMenuOrdering? Ordering = null,
  [property: JsonPropertyName("languages")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyList<string>? Languages = null);

/// <summary>
/// I18n is the only optional member here and is dropped from output when null. Items is always
/// written, even when empty.
/// </summary>
public sealed record WebMenuCategory(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("items")] IReadOnlyList<WebMenuItem> Items,
  [property: JsonPropertyName("i18n")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyDictionary<string, WebMenuText>? I18n = null);

/// <summary>
/// Price is nullable but has no ignore condition, so a null price is written as an explicit JSON
/// null. Id, I18n, Allergens, Traces and Tags are omitted entirely when null.
/// </summary>
public sealed record WebMenuItem(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("description")] string Description,
  [property: JsonPropertyName("price")] decimal? Price,
  [property: JsonPropertyName("soldOut")] bool SoldOut,
  [property: JsonPropertyName("image")] string Image,
  [property: JsonPropertyName("options")] IReadOnlyList<WebMenuOptionGroup> Options,
  [property: JsonPropertyName("id")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  Guid? Id = null,
  [property: JsonPropertyName("i18n")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyDictionary<string, WebMenuText>? I18n = null,
  [property: JsonPropertyName("allergens")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyList<string>? Allergens = null,
  [property: JsonPropertyName("traces")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyList<string>? Traces = null,
  [property: JsonPropertyName("tags")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyList<string>? Tags = null);
