namespace Pellenex.Application.Services.Idempotency;

/// <summary>İstemcinin tuttuğu kimliğin durumu.</summary>
public sealed record CommandStatusResult(
    System.Guid RequestId,
    string Status,
    string Operation,
    System.Guid? ResultId,
    System.DateTime? CompletedAtUtc,
    string? Hint);
