/*
 * Immutable positional records carrying report rows: adjustments with reason, kitchen, stock and
 * approval details, per-reason waste totals, and approval uses, with value equality and no
 * behavior.
 */
namespace Pellenex.Application.Services.Reporting;

/// <summary>
/// Every reason, stage, table and person field is nullable, so consumers must handle absent values.
/// </summary>
public sealed record AdjustmentExceptionItem(
    Guid AdjustmentId,
    DateTime CreatedAtUtc,
    Guid SaleId,
    string SaleNumber,
    string? TableName,
    string ProductName,
    decimal Quantity,
    decimal Amount,
    string? ReasonCode,
    string? ReasonLabel,
    string? ReasonText,
    string? KitchenStage,
    string? PrepPhase,
    string? StockDisposition,
    bool ManagerApproved,
    Guid? ActorUserId,
    string? ActorName,
    Guid? ApprovedByUserId,
    string? ApprovedByName);

public sealed record WasteReasonSummary(
    string ReasonCode,
    string ReasonLabel,
    int Count,
    decimal Quantity);

/// <summary>
/// SaleId and SaleNumber are nullable, so an approval use need not reference a sale.
/// </summary>
public sealed record ApprovalExceptionItem(
    Guid ApprovalId,
    DateTime UsedAtUtc,
    string Capability,
    string CapabilityLabel,
    Guid? SaleId,
    string? SaleNumber,
    Guid? ApproverUserId,
    string? ApproverName,
    Guid? RequestedByUserId,
    string? RequestedByName);
