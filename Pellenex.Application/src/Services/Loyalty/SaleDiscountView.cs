using System;

namespace Pellenex.Application.Services.Loyalty;

/// <summary>
/// A line-level or sale-level discount as rendered on the cashier sale screen.
/// A <c>Points</c> redemption carries the points deducted; a <c>Campaign</c>
/// discount carries the campaign name and resolved amount/percent.
/// </summary>
public sealed record SaleDiscountView(
    Guid Id,
    string Kind,
    Guid? CampaignId,
    string? CampaignName,
    int? Points,
    decimal Amount,
    string? Reason = null,
    decimal? Percent = null,
    Guid? SaleItemId = null);
