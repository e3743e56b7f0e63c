/*
 * Turns QR order lines into JSON text with no prices and reads them back, then maps each line to a
 * view. Parse returns an empty list for blank or malformed JSON instead of throwing.
 */
using System.Text.Json;

namespace Pellenex.Application.Services.Catalog;

/// <summary>The persisted line shape: product, quantity, options and note — no prices or VAT rates.</summary>
internal sealed record QrStoredLine(
    Guid ProductId,
    string ProductName,
    int Quantity,
    IReadOnlyList<Guid>? OptionIds,
    IReadOnlyList<string>? OptionNames,
    string? Note)
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so Serialize and Parse share
    /// this one instance.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Serialize(IReadOnlyList<QrStoredLine> lines) => JsonSerializer.Serialize(lines, Json);

    public static IReadOnlyList<QrStoredLine> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<QrStoredLine>();

        try
        {
            // A literal "null" document deserializes to null, hence the empty-list fallback.
            return JsonSerializer.Deserialize<List<QrStoredLine>>(json, Json) ?? new List<QrStoredLine>();
        }
        catch (JsonException)
        {
            return Array.Empty<QrStoredLine>();
        }
    }

    /// <summary>
    /// Missing option lists become empty arrays, so views never carry null there.
    /// </summary>
    public QrOrderLineView ToView() => new(
        ProductId,
        ProductName,
        Quantity,
        OptionIds ?? Array.Empty<Guid>(),
        OptionNames ?? Array.Empty<string>(),
        Note);
}
