/*
 * Decides, without touching storage, whether a campaign may apply to a sale now, which sale lines
 * it covers and how much it takes off, and validates campaign input before it is saved.
 * CampaignService calls CheckEligibility first, then EligibleLines, whose result feeds
 * ComputeDiscount. Validate guards SaveAsync. Each check returns the first failing reason as a
 * message string, or null when everything passes.
 */
using Pellenex.Application.Services.Sales;
using Pellenex.Domain.Catalog;
using Pellenex.Domain.Loyalty;
using Pellenex.Domain.Sales;
using Pellenex.Shared;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// Kampanyanın değerlendirilmesi — saf, test edilebilir kararlar: aktiflik tarih aralığı,
/// gün/saat penceresi (İstanbul iş saatiyle), şube ve satış kapsamı, kalemlerin uygunluğu
/// ve iskonto tutarının kuruş‑aşağı kuvantlanarak hesabı. Uygulanma <see cref="CampaignService"/>'te.
/// </summary>
public static class CampaignRules
{
    public const string InactiveMessage = "Kampanya aktif değil.";
    public const string NotStartedMessage = "Kampanya henüz başlamadı.";
    public const string EndedMessage = "Kampanyanın süresi doldu.";
    public const string DayMessage = "Kampanya bugün geçerli değil.";
    public const string HourMessage = "Kampanya bu saatte geçerli değil.";
    public const string BranchMessage = "Kampanya bu şubede geçerli değil.";
    public const string NoEligibleLineMessage = "Adisyonda kampanyaya uygun kalem yok.";

    /// <summary>
    /// Kampanya gerçek zamanla uygulanabilir mi — <c>null</c> uygulanabilir; aksi hâlde insan
    /// okuyacak bir neden. Gün/saat, işletme saatiyle değerlendirilir.
    /// </summary>
    public static string? CheckEligibility(Campaign campaign, DateTime utcNow, Guid branchId)
    {
        // Checks stop at the first failure, so an inactive or deleted campaign reports
        // InactiveMessage even when its dates have also passed.
        if (!campaign.IsActive || campaign.IsDeleted) return InactiveMessage;
        // A null BranchId lets the campaign apply in every branch.
        if (campaign.BranchId is { } onlyBranch && onlyBranch != branchId) return BranchMessage;
        // ValidFromUtc is inclusive and ValidToUtc exclusive, so at exactly ValidToUtc the
        // campaign has ended. These bounds are compared in UTC, before any business-time
        // conversion.
        if (campaign.ValidFromUtc is { } from && utcNow < from) return NotStartedMessage;
        if (campaign.ValidToUtc is { } to && utcNow >= to) return EndedMessage;

        // Day and hour rules are checked against the converted business clock rather than UTC.
        var business = SaleOrderSpec.ToBusinessTime(utcNow);

        // DaysOfWeek is a 7-bit mask in DayBit order, and null means every day. Example: a mask of
        // 31 allows Monday to Friday, while Saturday's bit is 32, so 31 & 32 = 0 and DayMessage is
        // returned.
        if (campaign.DaysOfWeek is { } days && (days & DayBit(business.DayOfWeek)) == 0)
            return DayMessage;

        // The hour window applies only when both ends are set; Validate requires them to be set
        // together.
        if (campaign.StartMinute is { } start && campaign.EndMinute is { } end)
        {
            // The window uses minutes since midnight and is start-inclusive and end-exclusive. For
            // example, 540–1020 admits 09:00 through 16:59. Validate requires end > start, so a
            // window never wraps past midnight.
            var minute = business.Hour * 60 + business.Minute;
            if (minute < start || minute >= end) return HourMessage;
        }

        return null;
    }

    /// <summary>Pazartesi=bit0 … Pazar=bit6 (kampanya maskesiyle aynı düzen).</summary>
    public static int DayBit(DayOfWeek day) =>
        day == DayOfWeek.Sunday ? 1 << 6 : 1 << ((int)day - 1);

    /// <summary>
    /// Kampanyaya uygun kalemler: ikram, silinmiş, net değeri ≤0 ve sistem ürünü kalemler uygun
    /// değildir; kalanlar kampanyanın kapsamına göre süzülür.
    /// </summary>
    public static IReadOnlyList<SaleItem> EligibleLines(
        Campaign campaign,
        IReadOnlyList<SaleItem> items,
        IReadOnlyDictionary<Guid, Guid?> categoryByProduct)
    {
        // Lines are filtered first on their own state and then by scope. Category scope needs the
        // product present in categoryByProduct with a non-null category equal to CategoryId. An
        // unrecognised Scope matches nothing and yields an empty list.
        return items
            .Where(i => !i.IsComplimentary && !i.IsDeleted && i.LineTotal > 0m
                        && !Shared.SystemProducts.IsSystem(i.ProductId))
            .Where(i => campaign.Scope switch
            {
                "All" => true,
                "Product" => i.ProductId == campaign.ProductId,
                "Category" => categoryByProduct.TryGetValue(i.ProductId, out var category)
                              && category.HasValue && category == campaign.CategoryId,
                _ => false,
            })
            .ToList();
    }

    /// <summary>
    /// İskonto tutarı (kuruş‑aşağı); uygun kalem yoksa sıfır. Yüzde 0–100
    /// aralığına sıkıştırılır; sabit tutar uygun kalemlerin toplamını aşamaz.
    /// </summary>
    public static decimal ComputeDiscount(Campaign campaign, IReadOnlyList<SaleItem> eligibleLines)
    {
        var eligibleTotal = eligibleLines.Sum(i => i.LineTotal);
        if (eligibleTotal <= 0m) return 0m;

        // PercentOff example: a value of 15 on an eligible total of 333.33 gives 49.9995, which is
        // floored to 49.99. AmountOff is rounded to two decimals and capped at the eligible total,
        // so 50 off lines worth 30 yields 30. Any other Kind gives zero.
        return campaign.Kind switch
        {
            "PercentOff" => LoyaltyMath.FloorKurus(eligibleTotal * Math.Clamp(campaign.Value, 0m, 100m) / 100m),
            "AmountOff" => Math.Min(decimal.Round(campaign.Value, 2), eligibleTotal),
            _ => 0m,
        };
    }

    /// <summary>Kampanya girdisinin saf doğrulaması; ilk hatayı döndürür, geçerliyse null.</summary>
    public static string? Validate(CampaignInput input)
    {
        // A null name becomes empty and fails the length check, so SaveAsync's later Name.Trim()
        // never sees null.
        var name = input.Name?.Trim() ?? string.Empty;
        if (name.Length < 1 || name.Length > 80) return "Kampanya adı 1-80 karakter olmalıdır.";

        if (!CampaignKinds.IsKnown(input.Kind)) return "Kampanya türü PercentOff ya da AmountOff olmalıdır.";
        if (input.Value <= 0m) return "Kampanya değeri sıfırdan büyük olmalıdır.";
        if (input.Kind == "PercentOff" && input.Value > 100m) return "İndirim yüzdesi 100'ü aşamaz.";
        // Because of this check, saved values already have at most two decimals, and
        // ComputeDiscount's rounding leaves them unchanged.
        if (decimal.Round(input.Value, 2) != input.Value) return "Kampanya değeri en fazla iki ondalık olabilir.";

        if (!CampaignScopes.IsKnown(input.Scope)) return "Kapsam All, Product ya da Category olmalıdır.";
        // && binds tighter than ||, so the chosen scope must carry its own id and not the other
        // one. SaveAsync relies on this when it dereferences ProductId.
        if (input.Scope == "Product" && input.ProductId is null || input.Scope == "Product" && input.CategoryId is not null)
            return "Ürün kapsamlı kampanyada yalnız ürün seçilmelidir.";
        if (input.Scope == "Category" && input.CategoryId is null || input.Scope == "Category" && input.ProductId is not null)
            return "Kategori kapsamlı kampanyada yalnız kategori seçilmelidir.";
        if (input.Scope == "All" && (input.ProductId is not null || input.CategoryId is not null))
            return "Tüm satış kapsamında ürün/kategori seçilmez.";

        if (input.ValidFromUtc is { } from && input.ValidToUtc is { } to && to <= from)
            return "Bitiş tarihi başlangıçtan sonra olmalıdır.";

        // 127 sets all seven DayBit bits; 0 would select no day.
        if (input.DaysOfWeek is { } days && (days < 1 || days > 127)) return "Gün seçimi geçersiz.";
        if ((input.StartMinute is null) != (input.EndMinute is null))
            return "Saat penceresinin başlangıcı ve bitişi birlikte girilmelidir.";
        // StartMinute runs from 0 to 1439 and EndMinute from 1 to 1440, so 0–1440 covers the whole
        // day.
        if (input.StartMinute is { } start && input.EndMinute is { } end
            && (start < 0 || start > 1439 || end < 1 || end > 1440 || end <= start))
            return "Saat penceresi geçersiz (bitiş başlangıçtan sonra olmalı).";

        return null;
    }
}
