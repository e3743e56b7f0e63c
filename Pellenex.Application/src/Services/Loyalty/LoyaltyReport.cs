/*
 * Immutable records summarising loyalty activity between two UTC times, with per-campaign usage
 * rows nested in the report.
 */
namespace Pellenex.Application.Services.Loyalty;

public sealed record LoyaltyReport(
    DateTime FromUtc,
    DateTime ToUtc,
    long PointsEarned,
    long PointsRedeemed,
    long PointsReversed,
    long PointsRestored,
    long PointsExpired,
    long PointsAdjusted,
    decimal RedeemDiscountTotal,
    int NegativeBalanceCustomers,
    IReadOnlyList<CampaignUsageView> Campaigns);

/// <summary>
/// One campaign's entry in the report's Campaigns list.
/// </summary>
public sealed record CampaignUsageView(Guid CampaignId, string Name, int UsageCount, decimal DiscountTotal);
