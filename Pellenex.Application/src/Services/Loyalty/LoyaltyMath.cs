using Pellenex.Domain.Loyalty;
using Pellenex.Domain.Sales;
using Pellenex.Shared;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Sadakat kuponunun TEK matematiği — hem ödeme anı (kazanç/kullanım) hem
/// iade (orantılı geri alma) aynı fonksiyonları kullanır; iadede kazanç satışın tümüne
/// dayanır (kupon yeniden hesaplanmaz). Saf, DB'siz → birim testiyle sabitlenir.
/// Yuvarlama owner kararları gereği KURUŞ AŞAĞI.
/// </summary>
public static class LoyaltyMath
{
    /// <summary>
    /// Tek kaynak hata metinleri (owner ek-açıklama "metin refactor et").
    /// Tr = Türkçe SABİT (İngilizce dile göre değişmez — ne dili seçilirse seçilsin bu
    /// hatalar Türkçe kalır). Eşikler bayat metin üretmesin diye yer tutucular burada
    /// biçimlendirilir; <see cref="ValidateRedeem"/> onları kullanır.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    public const string RedeemBelowMinimumMessage = "Kullanılacak puan en az {0} olmalıdır.";
    public const string RedeemOverBalanceMessage = "Puan bakiyesi yetersiz (bakiye {0}).";
    /// <summary>
    /// Placeholders are formatted with tr-TR, so amounts show a decimal comma.
    /// </summary>
    public const string RedeemOverRatioMessage =
        "Puanla en fazla {0:0.00} TL iskonto yapılabilir (satış tutarının %{1:0.##}'i).";
    public const string RedeemOverRemainingMessage =
        "Puan iskontosu ödenmemiş tutarı ({0:0.00} TL) aşamaz.";
    public const string RedeemZeroAmountMessage =
        "Puanın TL karşılığı sıfır; daha fazla puan girin.";

    /// <summary>
    /// Kazanç tabanı (owner idi): ikram, silinmiş ve sistem (puan vb.) satırları HARİÇ kalemlerin
    /// satır ARA TOPLAMI (KDV hariç — indirim satıra zaten uygulanmış, <see cref="SaleItem.LineTotal"/>);
    /// negatif satır 0 sayılır. İndirim puan kazancına yansır.
    /// </summary>
    public static decimal EarnBase(IEnumerable<SaleItem> items)
        => FloorKurus(items
            .Where(i => !i.IsComplimentary && !i.IsDeleted && !SystemProducts.IsSystem(i.ProductId))
            .Sum(i => System.Math.Max(0m, i.LineTotal)));

    public static int EarnPoints(decimal earnBase, decimal earnPointsPerTry)
        => earnBase <= 0m || earnPointsPerTry <= 0m
            ? 0
            : (int)decimal.Floor(earnBase * earnPointsPerTry);

    public static decimal RedeemAmount(int points, decimal redeemTryPerPoint)
        => points <= 0 ? 0m : FloorKurus(points * redeemTryPerPoint);

    public static decimal MaxRedeemAmount(decimal grandTotal, decimal maxRedeemRatio)
        => grandTotal <= 0m
            ? 0m
            : FloorKurus(grandTotal * System.Math.Clamp(maxRedeemRatio, 0m, 1m));

    /// <summary>
    /// Maksimum kullanılabilir puan: bakiye ∩ tutarın oranı (kuruş TABAN) ∩
    /// kalan; sonuç program min'inin (en az 1) altındaysa 0. 0 = kullanılamaz.
    /// </summary>
    public static int MaxRedeemPoints(int balance, decimal grandTotal, decimal paidTotal,
        LoyaltyProgram program)
    {
        if (balance <= 0 || program.RedeemTryPerPoint <= 0m) return 0;
        var amountCap = System.Math.Min(
            MaxRedeemAmount(grandTotal, program.MaxRedeemRatio),
            System.Math.Max(0m, grandTotal - paidTotal));
        // The quotient is capped at int.MaxValue before the cast, since converting an out-of-range
        // decimal to int throws.
        var byAmount = (int)System.Math.Min(int.MaxValue,
            decimal.Floor(amountCap / program.RedeemTryPerPoint));
        var max = System.Math.Min(balance, byAmount);
        // When the reachable maximum is below the program minimum, the result is 0, not a partial
        // amount.
        return max >= System.Math.Max(1, program.MinRedeemPoints) ? max : 0;
    }

    /// <summary>
    /// İskonto doğrulaması: ≥program MIN (en az 1); ≤bakiye; TL karşılığı >0;
    /// ≤oran tavanı; ≤ödenmemiş tutar. Hata metni (Türkçe) veya null. Eşikler programdan
    /// gelir.
    /// </summary>
    public static string? ValidateRedeem(int points, int balance, decimal grandTotal,
        decimal paidTotal, LoyaltyProgram program)
    {
        // Checks run in a fixed order and only the first failure's message is returned.
        if (points < System.Math.Max(1, program.MinRedeemPoints))
            return string.Format(Tr, RedeemBelowMinimumMessage, System.Math.Max(1, program.MinRedeemPoints));
        if (points > balance)
            return string.Format(Tr, RedeemOverBalanceMessage, balance);

        // A small per-point rate can floor to 0.00. Example: 1 point at 0.004 TL → 0.00.
        var amount = RedeemAmount(points, program.RedeemTryPerPoint);
        if (amount <= 0m)
            return RedeemZeroAmountMessage;
        var maxAmount = MaxRedeemAmount(grandTotal, program.MaxRedeemRatio);
        if (amount > maxAmount)
            return string.Format(Tr, RedeemOverRatioMessage, maxAmount, program.MaxRedeemRatio * 100m);
        var remaining = System.Math.Max(0m, grandTotal - paidTotal);
        if (amount > remaining)
            return string.Format(Tr, RedeemOverRemainingMessage, remaining);

        return null;
    }

    /// <summary>
    /// TEK iade-eş-zamanlı puan matematiği: kümülatif iadelenen tutar ÷ KAZANÇ
    /// TABANI (EarnBase — ikram/sistem satırları hariç). Bir iadede KAZANÇ orantılı geri
    /// alınır; tam iadede (veya taban ≤ 0 ise) kazancın tümü geri alınır; sonuç
    /// [0, earnedPoints] aralığına sıkıştırılır, puan aşağı yuvarlanır.
    /// </summary>
    public static int ReverseEarnTarget(int earnedPoints, decimal earnBase,
        decimal cumulativeRefunded, bool fullyRefunded)
    {
        if (earnedPoints <= 0) return 0;
        // A zero or negative base reverses everything, which also avoids dividing by zero.
        if (fullyRefunded || earnBase <= 0m) return earnedPoints;
        // Example: 50 points earned, base 200.00, 30.00 refunded so far → floor(7.5) = 7 points
        // reversed.
        return System.Math.Clamp(
            (int)decimal.Floor(earnedPoints * System.Math.Max(0m, cumulativeRefunded) / earnBase),
            0, earnedPoints);
    }

    /// <summary>Geriye dönük: tam oranlı yol ReverseEarnTarget ile aynı matematik (testler).</summary>
    public static int ProportionalPoints(int points, decimal saleTotal,
        decimal cumulativeRefunded, bool fullyRefunded)
        => ReverseEarnTarget(points, saleTotal, cumulativeRefunded, fullyRefunded);

    /// <summary>
    /// İskonto iadesi: tam iade = tam tutar (yuvarlama tozu kalmasın), aksi kuruş aşağı,
    /// sınır [0, amount].
    /// </summary>
    public static decimal ProportionalAmount(decimal amount, decimal saleTotal,
        decimal cumulativeRefunded, bool fullyRefunded)
    {
        if (amount <= 0m) return 0m;
        if (fullyRefunded || saleTotal <= 0m) return amount;
        return System.Math.Clamp(
            FloorKurus(amount * System.Math.Max(0m, cumulativeRefunded) / saleTotal),
            0m, amount);
    }

    /// <summary> Bakiyeden süresi dolacak miktar: cutoff'tan ÖNCE kazanılan pozitifler − tüm negatifler, 0 taban. </summary>
    public static int ExpirablePoints(IEnumerable<LoyaltyLedgerEntry> entries, DateTime cutoffUtc)
    {
        // Sums are kept as long so large ledgers cannot overflow int before the floor at 0.
        long expirable = 0, negatives = 0;
        foreach (var e in entries)
        {
            // Every negative entry counts as consumption, whatever its date. Example: 100 earned
            // before the cutoff, 30 after, 40 spent → 60 expirable.
            if (e.Points > 0 && e.CreatedAtUtc < cutoffUtc) expirable += e.Points;
            else if (e.Points < 0) negatives += -e.Points;
        }
        return (int)System.Math.Max(0, expirable - negatives);
    }

    /// <summary>
    /// İskontonun satırların ödenecek tutarlarına dağıtımı: önce oransal pay (kuruş aşağı),
    /// kalan ise en büyük kapasiteden başlayarak boş kapasiteye — toplam tam 'amount',
    /// hiçbir pay kapasitesini aşmaz.
    /// </summary>
    public static decimal[] Distribute(IReadOnlyList<decimal> capacities, decimal amount)
    {
        // Amount and capacities are rounded to kuruş before the sum check, so the comparison is
        // between whole kuruş.
        amount = decimal.Round(amount, 2);
        if (amount < 0m) throw new ArgumentOutOfRangeException(nameof(amount));
        var caps = capacities.Select(c => System.Math.Max(0m, decimal.Round(c, 2))).ToArray();
        var total = caps.Sum();
        if (amount > total)
            throw new ArgumentOutOfRangeException(nameof(amount),
                "İskonto satırların ödenecek toplamını aşamaz.");

        var shares = new decimal[caps.Length];
        // Zero shares are returned early. This also prevents dividing by a zero total, because
        // amount > total has already thrown.
        if (amount == 0m) return shares;
        var remaining = amount;

        for (var i = 0; i < caps.Length; i++)
        {
            if (caps[i] <= 0m) continue;
            var proportional = FloorKurus(amount * caps[i] / total);
            // Proportional shares are floored, so their sum never exceeds amount. Capping at
            // remaining and at the line's capacity keeps both bounds even so.
            shares[i] = System.Math.Min(caps[i], System.Math.Min(remaining, proportional));
            remaining -= shares[i];
        }

        // Leftover kuruş go to the largest capacities first; ties keep list order because
        // OrderByDescending is stable. Example: caps 10.00/10.00/10.00, amount 10.00 → shares 3.33
        // each, and the leftover 0.01 goes to the first line, giving 3.34/3.33/3.33.
        foreach (var index in Enumerable.Range(0, caps.Length).OrderByDescending(i => caps[i]))
        {
            if (remaining <= 0m) break;
            var headroom = caps[index] - shares[index];
            if (headroom <= 0m) continue;
            var extra = System.Math.Min(headroom, remaining);
            shares[index] += extra;
            remaining -= extra;
        }
        return shares;
    }

    /// <summary>
    /// decimal.Floor rounds toward negative infinity, so this only truncates non-negative values.
    /// Example: 12.349 → 12.34.
    /// </summary>
    public static decimal FloorKurus(decimal value) => decimal.Floor(value * 100m) / 100m;
}
