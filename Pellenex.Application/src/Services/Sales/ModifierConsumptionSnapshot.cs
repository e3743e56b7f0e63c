using System.Text.Json;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Sales;

namespace Pellenex.Application.Services.Sales;

/// <summary>
/// Siparişte verilen seçeneğin reçetesini SİPARİŞ ANINDA kilitleyen anlık görüntü.
/// Katalogdaki reçete sonradan değişebilir/silinebilir; kayıtlı anlık görüntü varsa
/// o kullanılır, yoksa (eski veri) canlı reçete kullanılır.
/// </summary>
public static class ModifierConsumptionSnapshot
{
    /// <summary>
    /// Snapshots are written and read with these options. Web defaults write camelCase names and
    /// read them case-insensitively. Serialize orders lines by SortOrder and then Id, so the same
    /// lines give the same text whatever order they arrive in.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Anlık görüntü kaydı. Boş dizi de geçerli, kasıtlı bir değerdir ("tüketim yok").</summary>
    public static string Serialize(IEnumerable<ModifierOptionRecipeLine> lines)
        => JsonSerializer.Serialize(lines
            .OrderBy(l => l.SortOrder).ThenBy(l => l.Id)
            .Select(l => new Entry(l.IngredientProductId, l.Quantity, l.SortOrder))
            .ToList(), Json);

    /// <summary>Kayıtlı görüntüyü, envanter/raporun tanıdığı satırlara açar.</summary>
    public static IReadOnlyList<ModifierOptionRecipeLine> Deserialize(string snapshot, Guid optionId)
        => (JsonSerializer.Deserialize<List<Entry>>(snapshot, Json) ?? new List<Entry>())
            .Select(e => new ModifierOptionRecipeLine
            {
                ModifierOptionId = optionId,
                IngredientProductId = e.IngredientProductId,
                Quantity = e.Quantity,
                SortOrder = e.SortOrder,
            })
            .ToList();

    /// <summary>
    /// Bir adisyon kaleminin gerçekten tükettiği reçete satırları: anlık görüntüsü olan
    /// seçenekten kayıtlı, olmayandan (eski satır) katalogdaki canlı reçete.
    /// </summary>
    public static IReadOnlyList<ModifierOptionRecipeLine> Resolve(
        IEnumerable<SaleItemModifier> modifiers,
        IReadOnlyDictionary<Guid, List<ModifierOptionRecipeLine>> liveByOption)
    {
        var resolved = new List<ModifierOptionRecipeLine>();
        // Each modifier contributes separately, so the same option chosen twice adds its lines
        // twice.
        foreach (var m in modifiers)
        {
            // A stored snapshot wins even when it is an empty array, which means no consumption.
            // An option with neither a snapshot nor an entry in liveByOption adds nothing and
            // raises no error.
            if (m.ConsumptionSnapshot is { } snapshot)
                resolved.AddRange(Deserialize(snapshot, m.OptionId));
            else if (liveByOption.TryGetValue(m.OptionId, out var live))
                resolved.AddRange(live);
        }
        // Lines rebuilt from a snapshot carry no Id. Their ModifierOptionId comes from the
        // modifier, not from the stored JSON.
        return resolved;
    }

    /// <summary>Canlı reçete okumasına yalnız hiç anlık görüntüsü olmayan seçenekler gider.</summary>
    public static IReadOnlyList<Guid> OptionsNeedingLive(IEnumerable<SaleItemModifier> modifiers)
        => modifiers.Where(m => m.ConsumptionSnapshot is null).Select(m => m.OptionId).Distinct().ToList();

    /// <summary>Kayıtlı görüntünün kablo biçimindeki alanları.</summary>
    private sealed record Entry(Guid IngredientProductId, decimal Quantity, int SortOrder);
}
