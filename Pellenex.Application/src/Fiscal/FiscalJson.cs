/*
 * Keeps one shared System.Text.Json configuration (web defaults plus enums as strings) and wraps
 * serializing and deserializing so callers share it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pellenex.Application.Fiscal;

/// <summary>Ortak JSON serileştirme ayarları (camelCase, enum'lar string).</summary>
public static class FiscalJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        // Web defaults give camelCase property names and case-insensitive matching on read.
        var o = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        o.Converters.Add(new JsonStringEnumConverter());
        return o;
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// Blank or whitespace-only text returns default (null for reference types) instead of reaching
    /// JsonSerializer, which throws on empty input.
    /// </summary>
    public static T? Deserialize<T>(string json)
        => string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
}
