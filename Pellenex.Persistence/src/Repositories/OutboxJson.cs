/*
 * Serializes outbox payloads with one shared options instance that writes enum values as names
 * instead of numbers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pellenex.Persistence.Repositories;

internal static class OutboxJson
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
}
