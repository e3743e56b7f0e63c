using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pellenex.Domain.Catalog;

namespace Pellenex.Integrations.Mikro.Stock;

/// <summary>
/// Mikro'dan gelen ham veriyi Pellenex alanlarına çevirir: vergi bulma, fiyat
/// KDV dönüşümü ve birim eşleme.
/// </summary>
public static class MikroMapper
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Vergi göstergesinden Pellenex'daki tanımı bulur.</summary>
    public static (Tax? Tax, string? Hata) ResolveTax(
        string? gosterge, IReadOnlyDictionary<string, decimal> eslesme, IReadOnlyList<Tax> taxes, bool fiyatKdvDahil)
    {
        var g = (gosterge ?? "").Trim();
        if (g.Length == 0)
            return (null, "Vergi göstergesi boş.");
        if (!eslesme.TryGetValue(g, out var rate))
            return (null, $"Vergi göstergesi '{g}' için ayarda oran eşleşmesi yok.");

        // Rates are fractions, so 0.20 shows as %20 in the error, and the small tolerance absorbs
        // decimal scale differences.
        var adaylar = taxes.Where(t => !t.IsDeleted && Math.Abs(t.Rate - rate) < 0.00005m).ToList();
        // Prefer a tax whose inclusive mode matches the incoming price so no conversion is needed;
        // otherwise any tax with that rate is taken.
        var tax = adaylar.FirstOrDefault(t => t.IsInclusive == fiyatKdvDahil) ?? adaylar.FirstOrDefault();
        return tax is not null ? (tax, null) : (null, $"Pellenex'da %{rate * 100:0.##} oranlı vergi tanımı yok.");
    }

    /// <summary>
    /// Fiyatı Pellenex'daki vergi tanımının KDV moduna çevirir.
    /// </summary>
    public static decimal ConvertPrice(decimal price, bool priceInclusive, Tax tax)
    {
        // Rounds to 2 places even when no conversion happens.
        if (priceInclusive == tax.IsInclusive) return decimal.Round(price, 2);
        // With rate 0.20, an inclusive 120 becomes 100.00 exclusive, and an exclusive 100 becomes
        // 120.00 inclusive.
        return tax.IsInclusive
            ? decimal.Round(price * (1m + tax.Rate), 2)   // hariç → dahil
            : decimal.Round(price / (1m + tax.Rate), 2);  // dahil → hariç
    }

    /// <summary>Mikro birim adını Pellenex birimine çevirir; bilinmiyorsa 'adet' ya da ilk aktif birime düşülür.</summary>
    public static (Unit Unit, bool Fallback) ResolveUnit(string? name, IReadOnlyList<Unit> units)
    {
        var s = (name ?? "").Trim();
        if (s.Length > 0)
        {
            var u = Find(s);
            if (u is not null) return (u, false);
        }
        var varsayilan = Find("adet")
            ?? units.FirstOrDefault(u => !u.IsDeleted); // 'adet' yoksa ilk aktif birim
        return (varsayilan!, true);

        Unit? Find(string s) => units.FirstOrDefault(u => !u.IsDeleted &&
            (string.Compare(u.Name, s, Tr, CompareOptions.IgnoreCase) == 0
             || string.Compare(u.Code, s, Tr, CompareOptions.IgnoreCase) == 0
             || string.Equals(u.Code, s, StringComparison.OrdinalIgnoreCase)));
    }
}

/// <summary>
/// Mikro'dan yapılan bir işlemde dikkat gerektiren, stok koduna bağlı durum.
/// </summary>
public sealed record MikroPullIssue(string StoKod, string Level, string Message);
