namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Kampanya kullanımı özeti.
/// </summary>
public sealed record CampaignUsageRow(
    Guid CampaignId,
    string CampaignName,
    int UsageCount,
    decimal DiscountTotal);
