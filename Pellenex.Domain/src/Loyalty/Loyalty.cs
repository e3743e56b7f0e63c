using Pellenex.Domain.Common;

namespace Pellenex.Domain.Loyalty;

/// <summary>Loyalty programme of a branch (or all branches when BranchId is null). The repository sets TenantId and the timestamps on insert.</summary>
public sealed class LoyaltyProgram : EntityBase
{
    public Guid? BranchId { get; set; }
    public decimal EarnPointsPerTry { get; set; }
    public decimal RedeemTryPerPoint { get; set; }
    public int MinRedeemPoints { get; set; }
    public decimal MaxRedeemRatio { get; set; }
    public int? ExpireMonths { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Points ledger row; EntryType is one of <see cref="LoyaltyEntryTypes"/>, redeemed points are negative.</summary>
public sealed class LoyaltyLedgerEntry : EntityBase
{
    public Guid CustomerId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? SaleId { get; set; }
    public Guid? RefundId { get; set; }
    public Guid? CampaignId { get; set; }
    public Guid? SaleDiscountId { get; set; }
    public string EntryType { get; set; } = string.Empty;
    public int Points { get; set; }
    public decimal? Amount { get; set; }
    public string? Reason { get; set; }
    public Guid? RequestId { get; set; }
}

/// <summary>Discount campaign; Kind is PercentOff or AmountOff, Scope is All, Product or Category; time window in minutes of the day.</summary>
public sealed class Campaign : EntityBase
{
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public decimal Value { get; set; }
    public string Scope { get; set; } = string.Empty;
    public Guid? ProductId { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? BranchId { get; set; }
    public DateTime? ValidFromUtc { get; set; }
    public DateTime? ValidToUtc { get; set; }
    public int? DaysOfWeek { get; set; }
    public int? StartMinute { get; set; }
    public int? EndMinute { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>Recorded (granted or withdrawn) customer consent for one purpose.</summary>
public sealed class CustomerConsent : EntityBase
{
    public Guid CustomerId { get; set; }
    public string Purpose { get; set; } = string.Empty;
    public bool Granted { get; set; }
    public string TextVersion { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public Guid? RecordedBy { get; set; }
    public DateTime RecordedAtUtc { get; set; }
    public Guid? RequestId { get; set; }
}

/// <summary>Discount on a sale (loyalty or manual), spread over sale lines by <see cref="Lines"/>.</summary>
public sealed class SaleDiscount : EntityBase
{
    public Guid BranchId { get; set; }
    public Guid SaleId { get; set; }
    public Guid? SaleItemId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public Guid? CampaignId { get; set; }
    public int? Points { get; set; }
    public decimal? Percent { get; set; }
    public decimal Amount { get; set; }
    public string? Reason { get; set; }
    public Guid? ApprovedBy { get; set; }
    public Guid? RequestId { get; set; }
    public List<SaleDiscountLine> Lines { get; set; } = [];
}

/// <summary>Share of a sale discount carried by one sale line.</summary>
public sealed record SaleDiscountLine(Guid SaleItemId, decimal Amount);

/// <summary>SaleDiscount.Kind values.</summary>
public static class SaleDiscountKind
{
    public const string Loyalty = "Loyalty";
    public const string Manual = "Manual";
}

/// <summary>LoyaltyLedgerEntry.EntryType values.</summary>
public static class LoyaltyEntryTypes
{
    public const string Earn = "Earn";
    public const string Redeem = "Redeem";
    public const string Expire = "Expire";
    public const string Adjust = "Adjust";
    public const string ReverseEarn = "ReverseEarn";
    public const string ReverseRedeem = "ReverseRedeem";
    public const string RefundRedeem = "RefundRedeem";
}

/// <summary>Campaign.Kind values: PercentOff or AmountOff.</summary>
public static class CampaignKinds
{
    public static bool IsKnown(string kind) => kind is "PercentOff" or "AmountOff";
}

/// <summary>Campaign.Scope values: All, Product or Category.</summary>
public static class CampaignScopes
{
    public static bool IsKnown(string scope) => scope is "All" or "Product" or "Category";
}

/// <summary>CustomerConsent.Purpose values: Loyalty, MarketingSms, MarketingEmail.</summary>
public static class ConsentPurposes
{
    public const string Loyalty = "Loyalty";

    public static readonly IReadOnlyList<string> All = [Loyalty, "MarketingSms", "MarketingEmail"];

    public static bool IsKnown(string purpose) => All.Contains(purpose);
}

/// <summary>CustomerConsent.Source values: Pos, Garson, Import.</summary>
public static class ConsentSources
{
    public const string Pos = "Pos";

    public static bool IsKnown(string source) => source is Pos or "Garson" or "Import";
}
