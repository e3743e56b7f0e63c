/*
 * Turns a guest menu into a size-capped, printable web snapshot, serializes it with web JSON
 * defaults, and derives a lowercase SHA-256 hex identity from that JSON text. Build walks
 * categories and items and sends every text through Clip and every price through Price. Options
 * and I18n apply the same limits to option groups and translations. Hash depends only on the exact
 * string it receives, so it should be given Serialize's output. ImageHashes lists the distinct
 * image keys and the theme logo that a built snapshot references.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Pellenex.Application.Services.Catalog;

namespace Pellenex.Application.Services.WebMenu;

/// <summary>Guest menüsünden basılabilir anlık görünüm üretir ve yayınlanmış JSON için kimlik
/// hesaplar. Kullanılabilirlik kilidi yoktur — sipariş verilemeyen bir menü okumaktır.</summary>
public static class WebMenuSnapshotBuilder
{
    /// <summary>
    /// One shared options instance makes every Serialize call use the same web naming and
    /// formatting rules.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Menüyü snapshot'a çevirir: öğeler tükenmiş olsa da girer, seçenek grubu gösterilir.</summary>
    public static WebMenuSnapshot Build(GuestMenu menu, WebMenuBuildInput input)
    {
        var categories = new List<WebMenuCategory>();
        var totalItems = 0;

        // Item, option and group ids and the min/max selection counts are emitted only when
        // ordering settings are supplied. Without them the snapshot carries no ids.
        var withIds = input.Ordering is not null;
        foreach (var category in menu.Categories)
        {
            // There are at most 100 categories and 500 items in total. Categories left empty are
            // never added, so they do not count toward the 100.
            if (categories.Count >= 100 || totalItems >= 500) break;
            var items = new List<WebMenuItem>();
            foreach (var item in category.Items)
            {
                if (totalItems >= 500) break;
                var name = Clip(item.Name, 120);
                // An item with a blank name is dropped and does not count toward the 500.
                if (name is null) continue;
                // The item's own description wins. input.Descriptions is used only when that
                // description is null or whitespace.
                var description = Clip(item.Description, 500)
                    ?? (input.Descriptions.TryGetValue(item.Id, out var d) ? Clip(d, 500) : null);
                items.Add(new WebMenuItem(
                    name,
                    description,
                    input.ShowPrices ? Price(item.Price, allowNegative: false) : null,
                    !item.IsAvailable,
                    input.ImageHashes.GetValueOrDefault(item.Id),
                    Options(item.OptionGroups, input.ShowPrices, withIds),
                    withIds ? item.Id : null,
                    I18n(item.Translations, 120),
                    NullIfEmpty(item.Allergens), NullIfEmpty(item.Traces), NullIfEmpty(item.Tags)));
                totalItems++;
            }
            // A category with no kept items is omitted. A blank category name falls back to
            // "Diğer".
            if (items.Count > 0)
                categories.Add(new WebMenuCategory(
                    Clip(category.Name, 80) ?? "Diğer", items,
                    I18n(category.Translations, 80)));
        }

        // SpecifyKind only relabels the kind as UTC and does not shift the clock value.
        return new WebMenuSnapshot(
            1,
            input.Slug,
            Clip(input.BusinessName, 120) ?? "Menü",
            Clip(input.BranchName, 120),
            input.ShowPrices,
            "TRY",
            menu.MenuVersion,
            DateTime.SpecifyKind(menu.PublishedAtUtc, DateTimeKind.Utc),
            categories,
            input.Theme,
            input.Ordering,
            // languages yalnız doluysa yayınlanır.
            menu.Languages is { Count: > 0 } ? menu.Languages : null);
    }

    /// <summary>Seçenek gruplarını basılabilir biçime çevirir (sınırlandırılmış, ham dostu değil).</summary>
    private static IReadOnlyList<WebMenuOptionGroup> Options(
        IReadOnlyList<GuestMenuOptionGroup> groups, bool showPrices, bool withIds)
    {
        var result = new List<WebMenuOptionGroup>();
        foreach (var group in groups)
        {
            if (result.Count >= 10) break;
            // Blank-named options are filtered out before Take(30), so up to 30 named choices
            // survive. Price deltas may be negative here.
            var choices = group.Options
                .Select(o => (Name: Clip(o.Name, 80), o.PriceDelta, o.Id, o.Translations))
                .Where(o => o.Name is not null).Take(30)
                .Select(o => new WebMenuChoice(o.Name!, showPrices ? Price(o.PriceDelta, allowNegative: true) : null,
                    withIds ? o.Id : null, I18n(o.Translations, 80))).ToList();
            var name = Clip(group.Name, 80);
            // A group is kept only if it has a name and at least one choice. Skipped groups do not
            // count toward the limit of 10.
            if (choices.Count > 0 && name is not null)
                result.Add(new WebMenuOptionGroup(name, group.IsRequired, choices,
                    withIds ? group.Id : null, withIds ? group.MinSelect : null,
                    withIds ? group.MaxSelect : null, I18n(group.Translations, 80)));
        }
        return result;
    }

    /// <summary>Çeviri sözlüğünü kırpılmış ve dil anahtarına göre sıralı hâle getirir;
    /// adı boş olan çeviri atlanır.</summary>
    private static IReadOnlyDictionary<string, WebMenuText>? I18n(
        IReadOnlyDictionary<string, GuestMenuText>? texts, int maxName)
    {
        if (texts is null or { Count: 0 }) return null;
        var d = new Dictionary<string, WebMenuText>(StringComparer.Ordinal);
        // Entries are inserted in ordinal language-key order. A translation with a blank name is
        // skipped, and the method returns null when none remain.
        foreach (var (lang, t) in texts.OrderBy(static x => x.Key, StringComparer.Ordinal))
        {
            var name = Clip(t.Name, maxName);
            if (name is not null) d[lang] = new WebMenuText(name, Clip(t.Description, 500));
        }
        return d.Count > 0 ? d : null;
    }

    /// <summary>
    /// Empty lists become null, the same as missing ones.
    /// </summary>
    private static IReadOnlyList<string>? NullIfEmpty(IReadOnlyList<string>? v) => v is { Count: > 0 } ? v : null;

    // ---- sınırlayıcılar (sınırsız girdi yayınlanmış JSON'u büyütür) ----

    private static decimal? Price(decimal value, bool allowNegative)
    {
        // Out-of-range values become null rather than clamped. For example, -5 with allowNegative
        // false gives null, and 12.345 rounds to even as 12.34.
        var min = allowNegative ? -10_000_000m : 0m;
        if (value < min || value > 10_000_000m) return null;
        return decimal.Round(value, 2);
    }

    private static string? Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // TrimEnd removes spaces exposed by the cut. For example, "ab c" with max 3 becomes "ab
        // c"[..3] = "ab ", which then trims to "ab".
        return trimmed.Length <= max ? trimmed : trimmed[..max].TrimEnd();
    }

    /// <summary>Snapshot'ı web varsayılanlarıyla JSON metnine çevirir.</summary>
    public static string Serialize(WebMenuSnapshot snapshot) => JsonSerializer.Serialize(snapshot, Json);

    /// <summary>
    /// The hash covers the UTF-8 bytes of the exact JSON text, so any change in formatting or key
    /// order gives a different 64-character value.
    /// </summary>
    public static string Hash(string snapshotJson) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshotJson))).ToLowerInvariant();

    /// <summary>Snapshot'taki tüm görsel anahtarlarını ve logoyu tekrarsız verir.</summary>
    public static IReadOnlyList<string> ImageHashes(WebMenuSnapshot snapshot) =>
        snapshot.Categories.SelectMany(c => c.Items).Select(i => i.Image)
            .Append(snapshot.Theme?.Logo).OfType<string>().Distinct(StringComparer.Ordinal).ToList();

}
