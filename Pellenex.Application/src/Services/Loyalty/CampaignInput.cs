/*
 * Immutable positional record carrying one campaign's settings; BranchId is optional and defaults
 * to null when omitted.
 */
namespace Pellenex.Application.Services.Loyalty;

public sealed record CampaignInput(
    string Name,
    string Kind,
    decimal Value,
    string Scope,
    Guid? ProductId,
    Guid? CategoryId,
    DateTime? ValidFromUtc,
    DateTime? ValidToUtc,
    int? DaysOfWeek,
    int? StartMinute,
    int? EndMinute,
    bool IsActive,
    Guid? BranchId = null);
