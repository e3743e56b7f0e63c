/*
 * Immutable records carrying table create, update, layout and listing data, plus a production
 * request; they hold no logic, so any checks on Capacity or sizes happen elsewhere.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record ProductionRequest(Guid RequestId, Guid ProductId, decimal Quantity);

public sealed record CreateTableRequest(
    string Code,
    string Name,
    string Section,
    int Capacity);

/// <summary>
/// Differs from the create request only by IsActive, so an update also sets the active flag.
/// </summary>
public sealed record UpdateTableRequest(
    string Code,
    string Name,
    string Section,
    int Capacity,
    bool IsActive);

public sealed record TableManagementResponse(
    Guid Id,
    string Code,
    string Name,
    string Section,
    int Capacity,
    bool IsActive,
    int? PosX,
    int? PosY,
    int Width,
    int Height);

/// <summary>
/// PosX and PosY may be null, while Width and Height always carry a value.
/// </summary>
public sealed record TableLayoutItemDto(
    Guid Id,
    int? PosX,
    int? PosY,
    int Width,
    int Height);

public sealed record UpdateTableLayoutRequest(
    IReadOnlyList<TableLayoutItemDto> Items);

public sealed record TableUpsertedResponse(Guid Id);
