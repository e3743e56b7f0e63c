/*
 * Immutable record describing one adjustment reason, including whether using it requires approval.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record AdjustmentReasonResponse(
    Guid Id,
    string Code,
    string Name,
    string Kind,
    bool RequiresApproval,
    int SortOrder);
