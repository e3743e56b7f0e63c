/*
 * Turns a published menu JSON document and a set of unavailable product ids into a GuestMenu.
 * Build reads the categories first, which fixes their order and collects their translations. It
 * then groups products by category id, marks each product available or not, and pulls its option
 * groups, translations and allergen, trace and tag codes through the private helpers. One langs
 * set is shared by every I18n call, so the finished menu lists each language that supplied at
 * least one usable name. Absent or wrongly typed fields fall back to null, an empty string,
 * Guid.Empty or zero.
 */
using System.Text.Json;
using Pellenex.Application.Services.Setup;
using Pellenex.Application.Services.Printing;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Pure assembly of the guest menu from a published-menu document
/// (MenuContentSerializer shape) plus transient availability rows. Categories
/// drive the order (with an "Diğer" bucket for stray products); products the
/// menu doesn't carry are simply absent. Availability rows whose product isn't
/// in the menu document are ignored.
/// </summary>
public static class GuestMenuBuilder
{
    public static GuestMenu Build(
        PriceListHeader header,
        int version,
        DateTime publishedAtUtc,
        string contentJson,
        IReadOnlySet<Guid> unavailableProductIds)
    {
        // The document is disposed when Build returns; every value is copied out as a string,
        // number or Guid before then.
        using var doc = JsonDocument.Parse(contentJson);
        var root = doc.RootElement;

        var categoryOrder = new List<(string Id, string Name)>();
        var categoryI18n = new Dictionary<string, IReadOnlyDictionary<string, GuestMenuText>?>(StringComparer.Ordinal);
        var langs = new HashSet<string>(StringComparer.Ordinal);
        if (root.TryGetProperty("categories", out var categories) && categories.ValueKind == JsonValueKind.Array)
        {
            foreach (var c in categories.EnumerateArray())
            {
                // A category with no id takes the empty-string key, which is also the key for
                // products that have no categoryId, so those products land in that category.
                var id = Str(c, "id") ?? string.Empty;
                categoryOrder.Add((id, Str(c, "name") ?? "Diğer"));
                categoryI18n[id] = I18n(c, langs);
            }
        }

        var byCategory = new Dictionary<string, List<GuestMenuItem>>(StringComparer.Ordinal);
        if (root.TryGetProperty("products", out var products) && products.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in products.EnumerateArray())
            {
                var categoryId = Str(p, "categoryId") ?? string.Empty;
                if (!byCategory.TryGetValue(categoryId, out var list))
                    byCategory[categoryId] = list = new List<GuestMenuItem>();

                // A missing or unparsable product id becomes Guid.Empty and is looked up in the
                // unavailable set like any other id.
                var id = Guid.TryParse(Str(p, "id"), out var g) ? g : Guid.Empty;
                var available = !unavailableProductIds.Contains(id);
                list.Add(new GuestMenuItem(
                    id,
                    Str(p, "name") ?? string.Empty,
                    NullIfBlank(Str(p, "description")),
                    Dec(p, "price"),
                    available,
                    available ? null : "Şu an yok",
                    Groups(p, langs),
                    I18n(p, langs),
                    Codes(p, "allergens"),
                    Codes(p, "traces"),
                    Codes(p, "tags")));
            }
        }

        // Stray products (category not in the menu) trail into "Diğer".
        foreach (var key in byCategory.Keys.Where(k => categoryOrder.All(c => c.Id != k)).OrderBy(k => k, StringComparer.Ordinal).ToList())
            categoryOrder.Add((key, "Diğer"));

        var outCategories = new List<GuestMenuCategory>();
        foreach (var cat in categoryOrder)
        {
            if (!byCategory.TryGetValue(cat.Id, out var items) || items.Count == 0)
                continue; // empty categories never reach the guest
            // Items are sorted by name case-insensitively, with Id breaking ties, so the guest
            // sees the same order whatever order the document uses; an empty category id is passed
            // on as null.
            outCategories.Add(new GuestMenuCategory(
                cat.Name,
                items.OrderBy(i => i.Name, StringComparer.InvariantCultureIgnoreCase).ThenBy(i => i.Id).ToList(),
                categoryI18n.GetValueOrDefault(cat.Id),
                string.IsNullOrEmpty(cat.Id) ? null : cat.Id));
        }

        // Language codes follow the order of MenuI18nCodes.Languages, not the document's, and only
        // codes that produced a non-blank name are kept. If no translation survived anywhere, the
        // list is null.
        var document = langs.Count == 0 ? null : MenuI18nCodes.Languages.Select(l => l.Code).Where(langs.Contains).ToList();
        // SpecifyKind only re-tags the value as Utc without converting it, so a value read with
        // Unspecified kind keeps its clock time.
        return new GuestMenu("tr", NullIfBlank(header.BusinessName), NullIfBlank(header.BranchName),
            version, DateTime.SpecifyKind(publishedAtUtc, DateTimeKind.Utc),
            true, "Basılı fiyat listesini garsonunuzdan isteyebilirsiniz.",
            outCategories, document);
    }

    /// <summary>The document's optional i18n map → language code ⇒ {name, description?}.</summary>
    private static IReadOnlyDictionary<string, GuestMenuText>? I18n(JsonElement e, HashSet<string> langs)
    {
        // Returns null when i18n is absent or not an object, or when no entry has an allowed
        // language code and a non-blank name. langs gains only the codes that are kept.
        if (!e.TryGetProperty("i18n", out var m) || m.ValueKind != JsonValueKind.Object) return null;
        var dict = new Dictionary<string, GuestMenuText>(StringComparer.Ordinal);
        foreach (var p in m.EnumerateObject())
        {
            if (!MenuI18nCodes.IsLanguage(p.Name) || p.Value.ValueKind != JsonValueKind.Object) continue;
            var name = NullIfBlank(Str(p.Value, "name"));
            if (name is null) continue; // a name is the one required value
            dict[p.Name] = new GuestMenuText(name, NullIfBlank(Str(p.Value, "description")));
            langs.Add(p.Name);
        }
        return dict.Count == 0 ? null : dict;
    }

    /// <summary>A document allergen/tag code list, filtered to the known set (deterministic, sorted; an unknown code never reaches the guest).</summary>
    private static IReadOnlyList<string>? Codes(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array) return null;
        // Non-string entries are dropped and duplicates collapse. "tags" is matched against the
        // tag catalogue and any other list against allergens, and the output order comes from that
        // catalogue.
        var set = arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToHashSet(StringComparer.Ordinal);
        var known = (name == "tags" ? MenuI18nCodes.Tags : MenuI18nCodes.Allergens).Select(a => a.Code).Where(set.Contains).ToList();
        return known.Count == 0 ? null : known;
    }

    private static IReadOnlyList<GuestMenuOptionGroup> Groups(JsonElement product, HashSet<string> langs)
    {
        var modGroups = new List<GuestMenuOptionGroup>();
        // An absent or non-array modifierGroups yields an empty list, never null.
        if (!product.TryGetProperty("modifierGroups", out var groups) || groups.ValueKind != JsonValueKind.Array) return modGroups;
        foreach (var g in groups.EnumerateArray())
        {
            var options = new List<GuestMenuOption>();
            if (g.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
            {
                foreach (var o in opts.EnumerateArray())
                    options.Add(new GuestMenuOption(Guid.TryParse(Str(o, "id"), out var oid) ? oid : Guid.Empty, Str(o, "name") ?? string.Empty, Dec(o, "priceDelta"), I18n(o, langs)));
            }
            if (options.Count == 0) continue; // a group nobody can pick is noise
            // Required is true only when minSelect > 0. The minimum is clamped to at least 0 and
            // the maximum to at least 1, so minSelect -2 with maxSelect 0 gives 0 and 1 and a
            // group that is not required. isPortion counts only a JSON true literal.
            modGroups.Add(new GuestMenuOptionGroup(
                Guid.TryParse(Str(g, "id"), out var gid) ? gid : Guid.Empty,
                Str(g, "name") ?? string.Empty,
                g.TryGetProperty("isPortion", out var p) && p.ValueKind == JsonValueKind.True,
                Int(g, "minSelect") > 0,
                Math.Max(Int(g, "minSelect"), 0), Math.Max(Int(g, "maxSelect"), 1),
                options,
                I18n(g, langs)));
        }
        return modGroups;
    }

    /// <summary>
    /// A null or whitespace-only value becomes null; any other value is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// An absent field, or a price sent as a string, reads as 0.
    /// </summary>
    private static decimal Dec(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;

    /// <summary>
    /// TryGetInt32 also maps fractional or out-of-range numbers to 0, e.g. 2.5 gives 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
}
