/*
 * Immutable courier record shapes: one response and two requests, where the create request lets
 * phone and note default to null.
 */
namespace Pellenex.Api.Contracts.Dto;

public sealed record CourierResponse(Guid Id, string Name, string? Phone, bool IsActive, string? Note);
public sealed record CreateCourierRequest(string Name, string? Phone = null, string? Note = null);
public sealed record UpdateCourierRequest(string Name, string? Phone, string? Note, bool IsActive);
