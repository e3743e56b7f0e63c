using Pellenex.Domain.Sales;
using Pellenex.Shared;
using Pellenex.Shared.Errors;

namespace Pellenex.Application.Services.Sales.BillGroups;

/// <summary>
/// Sistem kalemlerinin (servis ücreti, kuver) kalan, ödenmemiş payını açık
/// hesap grupları arasında tutara ORANTILI böler. Ağırlık, her grubun
/// sistem-dışı brüt toplamıdır; en-büyük-kalan yöntemiyle paylar toplamı tam
/// <see cref="Denominator"/> olur.
/// </summary>
internal static class BillGroupSystemLines
{
    /// <summary>
    /// Shares are counted in thousandths of the remaining portion: weights 60 and 40 become parts
    /// 600 and 400.
    /// </summary>
    public const int Denominator = 1000;

    public const string ManualAllocationMessage =
        "Servis ücreti ve kuver hesap gruplarına otomatik, tutar oranında paylaştırılır; elle paylaştırılamaz.";

    /// <summary>Sistem kalemlerinin kalan payları açık gruplara yeniden dağıtılır.</summary>
    public static async Task<Error?> RebalanceAsync(
        BillGroupLedger ledger,
        IReadOnlyList<SaleItem> items,
        Guid? actorUserId,
        ISet<Guid> affected,
        CancellationToken ct)
    {
        // Deterministik sıralama: SortOrder, eşitlikte ID.
        var open = ledger.Groups
            .Where(g => !g.IsPaid)
            .OrderBy(g => g.SortOrder)
            .ThenBy(g => g.Id)
            .ToList();
        var system = items.Where(i => !i.IsDeleted && SystemProducts.IsSystem(i.ProductId)).ToList();
        if (open.Count == 0 || system.Count == 0) return null;

        // Ağırlık: her açık grubun ÜCRETLİ (sistem-dışı) brüt toplamı. Sistem
        // kalemleri birbirini etkilemez; önce tutarlar sabitlenir, sonra dağıtılır.
        var systemIds = system.Select(i => i.Id).ToHashSet();
        // The weight leaves out the system lines' own shares, so a service charge already in a
        // group does not raise that group's weight for the next round.
        var weights = open.Select(g => ledger.Shares
            .Where(s => s.BillGroupId == g.Id && !systemIds.Contains(s.SaleItemId))
            .Sum(s => s.AllocatedGross)).ToList();

        // Every system line uses the same parts, so each line follows the same proportions across
        // groups.
        var parts = Apportion(weights, Denominator);

        foreach (var item in system)
        {
            // The part already paid stays as it is; only the unpaid remainder is spread. With 1/4
            // paid and parts 600/400, the groups get 3/4·600/1000 = 0.45 and 0.30.
            var paid = ledger.PaidPart(item.Id).Fraction;
            var remaining = ShareFraction.One - paid;
            var target = new List<(BillGroup Group, ShareFraction Share)>();
            if (remaining.Sign > 0)
            {
                for (var i = 0; i < open.Count; i++)
                {
                    // A group whose part rounded to zero gets no share entry at all.
                    if (parts[i] > 0)
                        target.Add((open[i], remaining * ShareFraction.Of(parts[i], Denominator)));
                }
            }
            // An unchanged distribution is not rewritten.
            if (IsCurrent(ledger, item, target)) continue;
            var replaced = await ledger
                .ReplaceOpenSharesAsync(item, target, actorUserId, affected, ct)
                .ConfigureAwait(false);
            // The first error is returned at once; later system lines are not processed.
            if (replaced is not null) return replaced;
        }
        return null;
    }

    /// <summary>Toplamı TAM <paramref name="whole"/> olan, en-büyük-kalan yöntemiyle
    /// orantılı bölüştürme. Ağırlık ≤ 0 olanlar 0.</summary>
    public static int[] Apportion(IReadOnlyList<decimal> weights, int whole)
    {
        var parts = new int[weights.Count];
        var sum = weights.Where(w => w > 0m).Sum();
        // If no weight is positive, every part is zero, so the system lines get an empty target.
        if (sum <= 0m) return parts;

        var remainders = new decimal[weights.Count];
        var floor = 0;
        for (var i = 0; i < weights.Count; i++)
        {
            if (weights[i] <= 0m) continue;
            // With weights 1, 1, 1 and whole 1000, each exact value is 333.33. The floors add up
            // to 999, and the one left over goes to index 0, giving 334/333/333.
            var exact = weights[i] * whole / sum;
            parts[i] = (int)decimal.Floor(exact);
            remainders[i] = exact - parts[i];
            floor += parts[i];
        }
        // Kalanı en büyük kesir, eşitlikte düşük indeks alır.
        foreach (var i in Enumerable.Range(0, weights.Count)
                     .Where(i => weights[i] > 0m)
                     .OrderByDescending(i => remainders[i]).ThenBy(i => i)
                     .Take(whole - floor))
            parts[i]++;
        return parts;
    }

    private static bool IsCurrent(BillGroupLedger ledger, SaleItem item,
        List<(BillGroup Group, ShareFraction Share)> target)
    {
        var open = ledger.OpenSharesOf(item.Id);
        if (open.Count != target.Count) return false;
        foreach (var t in target)
        {
            if (!open.Any(s => s.Group.Id == t.Group.Id && s.AddedShare == t.Share)) return false;
        }
        // Açık dağılım sabitlenmişse hedef dolu olmalı (kuruş kaybı yok).
        return target.Count == 0
            || ledger.SharesOf(item.Id).Sum(s => s.AllocatedGross)
               == LineShareAmounts.FromLine(item).Gross;
    }
}
