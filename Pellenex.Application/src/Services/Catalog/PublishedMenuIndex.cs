/*
 * Parse reads the root's products array once and turns each entry into immutable Product, Group
 * and Option records keyed by product id, and TryGet then answers lookups from that dictionary.
 * The Str and Int helpers turn absent or wrongly typed properties into null or 0, so malformed
 * entries are dropped or given defaults. Text that is not valid JSON makes JsonDocument.Parse
 * throw.
 */
using System.Text.Json;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Flat in-memory view over ONE published bundle's product+modifier tree, built from the stored content JSON
/// and then read O(1) by id. A server-authoritative checkout re-resolves every line's price and
/// validates its modifier selection against the LIVE published content rather than trusting client-reported values.
/// Shape-tolerant: a missing/odd group or option is skipped rather than failing the whole read.
/// </summary>
internal sealed class PublishedMenuIndex
{
    private readonly Dictionary<Guid, Product> _products;

    private PublishedMenuIndex(Dictionary<Guid, Product> products) => _products = products;

    /// <summary>
    /// On a miss this returns false, and product is null despite the non-null declared type.
    /// </summary>
    public bool TryGet(Guid id, out Product product) => _products.TryGetValue(id, out product!);

    public static PublishedMenuIndex Parse(string contentJson)
    {
        var map = new Dictionary<Guid, Product>();
        // Disposing the document afterwards is fine because the records keep only strings, Guids
        // and ints taken from it.
        using var doc = JsonDocument.Parse(contentJson);
        var root = doc.RootElement;
        if (!root.TryGetProperty("products", out var productsEl) || productsEl.ValueKind != JsonValueKind.Array)
        {
            return new PublishedMenuIndex(map);
        }

        foreach (var p in productsEl.EnumerateArray())
        {
            // A product whose id is absent, not a string, or not a Guid is skipped entirely.
            if (!Guid.TryParse(Str(p, "id"), out var id))
            {
                continue;
            }

            var groups = new List<Group>();
            if (p.TryGetProperty("modifierGroups", out var groupsEl) && groupsEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in groupsEl.EnumerateArray())
                {
                    var options = new List<Option>();
                    if (g.TryGetProperty("options", out var optsEl) && optsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var o in optsEl.EnumerateArray())
                        {
                            if (Guid.TryParse(Str(o, "id"), out var optId))
                            {
                                options.Add(new Option(optId, Str(o, "name") ?? string.Empty));
                            }
                        }
                    }

                    // A group with an unparsable id is still kept, with the default Guid as its
                    // id.
                    _ = Guid.TryParse(Str(g, "id"), out var gid);
                    groups.Add(new Group(
                        gid,
                        Str(g, "name") ?? string.Empty,
                        Int(g, "minSelect"),
                        Math.Max(Int(g, "maxSelect"), 1),
                        options));
                }
            }

            // If two products share an id, the later entry replaces the earlier one.
            map[id] = new Product(id, Str(p, "name") ?? string.Empty, groups);
        }

        return new PublishedMenuIndex(map);
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    public sealed record Option(Guid Id, string Name);

    public sealed record Group(Guid Id, string Name, int MinSelect, int MaxSelect, IReadOnlyList<Option> Options);

    public sealed record Product(Guid Id, string Name, IReadOnlyList<Group> Groups);
}
