using System;

namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Request for recording a cash-in or cash-out movement on a cash shift.
/// <c>Direction</c> is carried as a string, <c>Category</c> is an open-form
/// identifier and <c>RequestId</c> is optional.
/// </summary>
public sealed record CashMovementRequest(
    string Direction,
    string Category,
    decimal Amount,
    string Note,
    Guid? RequestId = null);

/// <summary>
/// One recorded cash movement of a cash shift, with its direction as a string.
/// </summary>
public sealed record CashMovementResponse(
    Guid Id,
    string Direction,
    string Category,
    decimal Amount,
    string Reason,
    DateTime OccurredAtUtc,
    string CreatedByName);
