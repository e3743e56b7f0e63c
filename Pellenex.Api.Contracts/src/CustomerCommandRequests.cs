/*
 * Immutable positional records holding customer command payloads; optional parameters take their
 * defaults when omitted.
 */
namespace Pellenex.Api.Contracts.Dto;

// Request DTOs for customer HTTP endpoints. Each carries an optional
// client RequestId.

public sealed record RecordConsentRequest(
    string Purpose,
    bool Granted,
    string TextVersion,
    string Source = "Pos",
    Guid? RequestId = null);

/// <summary>
/// Points is a plain signed int; nothing here enforces its sign or range.
/// </summary>
public sealed record LoyaltyAdjustmentRequest(
    int Points,
    string Reason,
    Guid? RequestId = null);

/// <summary>
/// CustomerId is nullable, so a body may leave it out.
/// </summary>
public sealed record AttachSaleCustomerRequest(
    Guid? CustomerId,
    Guid? RequestId = null);

public sealed record RedeemPointsRequest(
    int Points,
    Guid? RequestId = null);

public sealed record ApplyCampaignRequest(
    Guid CampaignId,
    Guid? RequestId = null);

public sealed record LoyaltyCommandRequest(
    Guid? RequestId = null);
