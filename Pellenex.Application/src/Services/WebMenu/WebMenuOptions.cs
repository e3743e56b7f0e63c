using System.Text.Json.Serialization;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>Bir dildeki ad ve açıklama; açıklama yoksa anahtar yazılmaz.</summary>
public sealed record WebMenuText(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("description")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  string? Description = null);

/// <summary>Bir seçenek grubu; Id, Min, Max yalnız sipariş alınan menüde dolar.</summary>
public sealed record WebMenuOptionGroup(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("required")] bool Required,
  [property: JsonPropertyName("choices")] IReadOnlyList<WebMenuChoice> Choices,
  [property: JsonPropertyName("id")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  Guid? Id = null,
  [property: JsonPropertyName("min")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  int? Min = null,
  [property: JsonPropertyName("max")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  int? Max = null,
  [property: JsonPropertyName("i18n")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyDictionary<string, WebMenuText>? I18n = null);

/// <summary>Bir seçenek; fiyat farkı fiyatlar gizliyse null yazılır.</summary>
public sealed record WebMenuChoice(
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("price")] decimal? Price,
  [property: JsonPropertyName("id")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  Guid? Id = null,
  [property: JsonPropertyName("i18n")]
  [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyDictionary<string, WebMenuText>? I18n = null);
