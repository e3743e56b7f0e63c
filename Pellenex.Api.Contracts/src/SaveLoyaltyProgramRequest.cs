/*
 * Carries the point earning and redemption settings for saving a loyalty program.
 */
namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// ExpireMonths and BranchId default to null, and IsActive defaults to true.
/// </summary>
public sealed record SaveLoyaltyProgramRequest(
    decimal EarnPointsPerTry,
    decimal RedeemTryPerPoint,
    int MinRedeemPoints,
    decimal MaxRedeemRatio,
    int? ExpireMonths = null,
    bool IsActive = true,
    Guid? BranchId = null);
