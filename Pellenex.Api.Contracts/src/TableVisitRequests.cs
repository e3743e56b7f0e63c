/*
 * Request records for seating, updating, reassigning and closing a table visit; every field is
 * nullable and defaults to null.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record SeatTableVisitRequest(Guid? RequestId = null, int? GuestCount = null, Guid? WaiterUserId = null);

public sealed record UpdateTableVisitRequest(Guid? RequestId = null, int? GuestCount = null);

public sealed record AssignVisitWaiterRequest(Guid? RequestId = null, Guid? WaiterUserId = null);

/// <summary>
/// Holds only the optional request id.
/// </summary>
public sealed record CloseTableVisitRequest(Guid? RequestId = null);
