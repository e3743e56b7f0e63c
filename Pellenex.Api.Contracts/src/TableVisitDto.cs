namespace Pellenex.Api.Contracts.Dto;

/// <summary>
/// Masa ziyareti DTO'su.
/// </summary>
public sealed record TableVisitDto(
    Guid Id,
    Guid BranchId,
    Guid TableId,
    string TableCode,
    string TableName,
    int? TableCapacity,
    Guid? SaleId,
    bool HasSale,
    string? SaleStatus,
    int? GuestCount,
    Guid? WaiterUserId,
    string? WaiterName,
    string Status,
    DateTime OpenedAtUtc,
    Guid? OpenedBy,
    DateTime? ClosedAtUtc,
    Guid? ClosedBy,
    string? CloseReason,
    long RowVersion,
    Guid? PrimaryTableId = null,
    IReadOnlyList<Guid>? GroupTableIds = null,
    string? GroupLabel = null);

/// <summary>
/// Garson atamasi DTO'su.
/// </summary>
public sealed record TableVisitWaiterAssignmentDto(
    Guid Id,
    Guid VisitId,
    Guid? PreviousWaiterUserId,
    string? PreviousWaiterName,
    Guid? NewWaiterUserId,
    string? NewWaiterName,
    Guid? AssignedBy,
    string? AssignedByName,
    DateTime AssignedAtUtc,
    Guid? DeviceId,
    string? DeviceName);
