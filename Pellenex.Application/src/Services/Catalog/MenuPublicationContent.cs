/*
 * Turns a list of menu product snapshots into a catalog JSON string and an uppercase hex SHA-256
 * of that exact string. Build first groups categories and sorts products. Groups and Options pick
 * the active modifier groups and options in a fixed order. The model is then serialized once. If
 * HasI18n finds translations or food data on any product, the same model is rebuilt as a mutable
 * node tree. AddI18n and ToArray then add fields at positions matched by index, so each list in
 * the model and its node array must be built in the same order.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pellenex.Application.Abstractions.Repositories;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Menü snapshot'ından framework-bağımsız POS kataloğu JSON'u ve view'lerdeki
/// <c>$MENU_HASH</c> için birebir aynı SHA-256 üretir.
/// </summary>
public static class MenuPublicationContent
{
    /// <summary>
    /// Web defaults give camelCase naming. The anonymous property names are already lower
    /// camelCase, so they serialize unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Output is deterministic for a given snapshot. Categories are sorted by name, products by Id,
    /// groups by SortOrder then Id, and only active groups and options are kept. Any change to ordering,
    /// property names or options changes the hash.
    /// </summary>
    public static (string Json, string Hash) Build(IReadOnlyList<MenuProductSnapshot> products)
    {
        // Products with a null CategoryId are left out of the category list. Each distinct
        // (CategoryId, CategoryName) pair becomes one entry, ordered by name.
        var categories = products
            .Where(p => p.CategoryId is not null)
            .GroupBy(p => new { p.CategoryId, p.CategoryName })
            .OrderBy(g => g.Key.CategoryName)
            .ToList();
        // Sorting products by Id keeps the output stable whatever order the repository returns.
        var ordered = products.OrderBy(p => p.Id).ToList();

        // The category node array at index i later matches categories[i]. The product node array
        // at index i matches ordered[i].
        var model = new
        {
            categories = categories
                .Select(g => new { id = g.Key.CategoryId, name = g.Key.CategoryName })
                .ToList(),
            products = ordered.Select(p => new
            {
                id = p.Id,
                name = p.Name,
                categoryId = p.CategoryId,
                categoryName = p.CategoryName,
                price = p.Price,
                taxRate = p.TaxRate,
                modifierGroups = Groups(p).Select(g => new
                {
                    id = g.Id,
                    name = g.Name,
                    minSelect = g.MinSelect,
                    maxSelect = g.MaxSelect,
                    isPortion = g.IsPortion,
                    options = Options(g).Select(o => new
                    {
                        id = o.Id,
                        name = o.Name,
                        priceDelta = o.PriceDelta
                    }).ToList()
                }).ToList()
            }).ToList()
        };

        // When no product has translations or food data, this plain serialization is the final
        // output.
        var json = JsonSerializer.Serialize(model, JsonOptions);
        // HasI18n also looks at inactive groups and options, so their translations alone are
        // enough to take this path.
        if (ordered.Any(HasI18n))
        {
            // Serializing the same model to a node tree keeps the element order, which the index
            // loops below depend on.
            var root = JsonSerializer.SerializeToNode(model, JsonOptions)!.AsObject();
            var categoryNode = root["categories"]!.AsArray();
            for (var i = 0; i < categories.Count; i++)
            {
                // A category's translations come from the first product in the group that carries
                // a non-empty set. Products in the same group with different sets don't change the
                // result.
                AddI18n(categoryNode[i]!.AsObject(),
                    categories[i].Select(p => p.CategoryTranslations).FirstOrDefault(t => t is { Count: > 0 }));
            }

            var productNode = root["products"]!.AsArray();
            for (var i = 0; i < ordered.Count; i++)
            {
                var p = ordered[i];
                var productObject = productNode[i]!.AsObject();
                AddI18n(productObject, p.Translations);

                // Each list is written only when it has entries, so an empty allergen list adds no
                // key.
                if (p.Food is { IsEmpty: false } food)
                {
                    if (food.Contains.Count > 0) productObject["allergens"] = ToArray(food.Contains);
                    if (food.Traces.Count > 0) productObject["traces"] = ToArray(food.Traces);
                    if (food.Tags.Count > 0) productObject["tags"] = ToArray(food.Tags);
                }

                // Groups and Options are called again with the same filter and sort as in the
                // model. This keeps g and o aligned with the node arrays.
                var groups = Groups(p);
                var groupNode = productObject["modifierGroups"]!.AsArray();
                for (var g = 0; g < groups.Count; g++)
                {
                    var groupObject = groupNode[g]!.AsObject();
                    AddI18n(groupObject, groups[g].Translations);
                    var options = Options(groups[g]);
                    var optionNode = groupObject["options"]!.AsArray();
                    for (var o = 0; o < options.Count; o++)
                        AddI18n(optionNode[o]!.AsObject(), options[o].Translations);
                }
            }

            json = root.ToJsonString(JsonOptions);
        }

        // The hash covers the UTF-8 bytes of the final JSON string. Convert.ToHexString gives 64
        // uppercase hex characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        return (json, hash);
    }

    /// <summary>
    /// Only active groups are kept, sorted by SortOrder and then by Id for ties. For example,
    /// groups with SortOrder 1, 1 and 0 come out as the 0 first, then the two 1s by Id.
    /// </summary>
    private static List<MenuModifierGroupSnapshot> Groups(MenuProductSnapshot p) =>
        p.ModifierGroups.Where(g => g.IsActive).OrderBy(g => g.SortOrder).ThenBy(g => g.Id).ToList();

    private static List<MenuModifierOptionSnapshot> Options(MenuModifierGroupSnapshot g) =>
        g.Options.Where(o => o.IsActive).OrderBy(o => o.SortOrder).ThenBy(o => o.Id).ToList();

    /// <summary>
    /// Returns true as soon as any product, category, group or option has a non-empty translation
    /// set, or the product's food data isn't empty.
    /// </summary>
    private static bool HasI18n(MenuProductSnapshot p)
    {
        if (p.Translations is { Count: > 0 } || p.CategoryTranslations is { Count: > 0 })
            return true;
        if (p.Food is not null && !p.Food.IsEmpty)
            return true;
        return p.ModifierGroups.Any(g =>
            g.Translations is { Count: > 0 } ||
            g.Options.Any(o => o.Translations is { Count: > 0 }));
    }

    /// <summary>
    /// Each code becomes a JSON string value, in the order the enumerable gives.
    /// </summary>
    private static JsonArray ToArray(IEnumerable<string> codes) =>
        new(codes.Select(c => (JsonNode)JsonValue.Create(c)!).ToArray());

    /// <summary>
    /// Does nothing for a null or empty dictionary, so nodes without translations get no "i18n"
    /// key.
    /// </summary>
    private static void AddI18n(JsonObject node, IReadOnlyDictionary<string, MenuText>? texts)
    {
        if (texts is null || texts.Count == 0)
            return;

        var i18n = new JsonObject();
        // Ordinal key sorting makes the language tags come out in the same order whatever order
        // the dictionary enumerates, which keeps the hash stable.
        foreach (var (tag, text) in texts.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var entry = new JsonObject { ["name"] = text.Name };
            // A null or whitespace description is left out, so the entry then has only "name".
            if (!string.IsNullOrWhiteSpace(text.Description))
                entry["description"] = text.Description;
            i18n[tag] = entry;
        }

        node["i18n"] = i18n;
    }
}
