/*
 * Records for waiving or restoring a sale's service charge and cover; the response reports both
 * waiver flags alongside the grand total.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record ServiceChargeWaiverRequest(
    bool WaiveServiceCharge,
    bool WaiveCover,
    string Reason,
    Guid? RequestId = null,
    string? ApprovalToken = null);

public sealed record ServiceChargeRestoreRequest(
    Guid? RequestId = null,
    string? ApprovalToken = null);

public sealed record ServiceChargeWaiverResponse(
    Guid SaleId,
    bool ServiceChargeWaived,
    bool CoverWaived,
    decimal GrandTotal);
